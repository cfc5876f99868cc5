/*
 * Browses a library compiled at type initialization from the Source text. It uses the class,
 * member, event, inheritance, icon and type-info entries of Host.Setup the way native code does.
 * Source declares each member shape a browser must tell apart: overloads, an indexer, a generic
 * method, instance and static properties and fields, a delegate with a ref parameter, an event,
 * nested types, an interface that inherits another's event, an enum and a toolbox bitmap. Each
 * test reads the unmanaged structures returned through out-pointers into managed strings before
 * asserting, then passes them to the matching free entry.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using NationalInstruments.LabVIEW;
using Xunit;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class BrowseTests
    {
        /// <summary>
        /// Every type and member here is asserted on below, so adding a member to Zebra changes the
        /// expected lists of names, methods and properties.
        /// </summary>
        const string Source = @"
namespace Browse.Zoo {
    public class Zebra {
        public Zebra() {}
        public Zebra(int stripes) {}
        public static bool TryParse(string s, out int value) { value = 0; return true; }
        public int Add(int a, int b) { return a + b; }
        public double Add(double a, double b) { return a + b; }
        public string this[int i] { get { return """"; } set {} }
        public T Echo<T>(T t) { return t; }
        public int Stripes { get; set; }
        public static string Kind { get { return ""zebra""; } }
        public readonly int Legs = 4;
        public static long Count;
        public delegate int Answer(ref string question, double when);
        public event Answer Asked;
        public class Foal {}
    }
    public struct Point { public int X; }
    public interface INoisy { event System.EventHandler Noise; }
    public interface ILoud : INoisy {}
    public abstract class Animal {}
    public enum Color { Red = 1, Green = 5 }
}
namespace Browse.Aviary { public class Parrot {} }
namespace Icons { [System.Drawing.ToolboxBitmap(typeof(Icons.WithIcon), ""WithIcon.bmp"")] public class WithIcon {} }
";
        /// <summary>
        /// Static field initializers run in textual order, so LibPath is compiled before Lib uses
        /// it.
        /// </summary>
        static readonly string LibPath = CompileLib();
        static readonly LVAssembly* Lib = Host.Asm("BrowseLib, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", LibPath);

        static string CompileLib()
        {
            // A fresh GUID folder keeps runs apart. The file is named after the Icons namespace
            // plus the attribute's WithIcon.bmp, which is the resource name the ToolboxBitmap
            // lookup on Icons.WithIcon forms.
            string bmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Icons.WithIcon.bmp");
            Directory.CreateDirectory(Path.GetDirectoryName(bmp));
            // A blank 16 by 16 bitmap; IconFromTheToolboxBitmap checks that width.
            using (var bitmap = new Bitmap(16, 16))
                bitmap.Save(bmp, ImageFormat.Bmp);
            return Host.Compile("BrowseLib", "1.0.0.0", Source, bmp);
        }

        /// <summary>
        /// Reads count zero-terminated UTF-16 strings from an array of char pointers.
        /// </summary>
        static string[] Strings(char** names, int count)
        {
            var strings = new string[count];
            for (int i = 0; i < count; i++)
                strings[i] = new string(names[i]);
            return strings;
        }

        static string[] Classes(LVAssemblyInfo* info, string ns)
        {
            // A linear search by namespace name; a null result means the listing left that
            // namespace out.
            for (int i = 0; i < info->NumNamespaces; i++)
                if (new string(info->Namespaces[i].Name) == ns)
                    return Strings(info->Namespaces[i].ClassNames, info->Namespaces[i].NumClasses);
            return null;
        }

        [Fact]
        public void NamespacesAndClassesSortedAndFiltered()
        {
            var list = Host.Slot<Host.ListClassesFn>(Host.Setup->DNListClassesInAssembly);
            var free = Host.Slot<Host.FreeNamespacesFn>(Host.Setup->DNFreeNamespaceArray);
            // Only the identity fields are set; the listing fills NumNamespaces and Namespaces in
            // this same struct.
            LVAssemblyInfo info = new LVAssemblyInfo { strongName = Lib->strongName, codebase = Lib->codebase };

            // A flag value of 0 applies no filter, so every type appears, with nested ones written
            // as Outer+Inner.
            Assert.Equal(0, list(&info, 0));
            var namespaces = new string[info.NumNamespaces];
            for (int i = 0; i < namespaces.Length; i++)
                namespaces[i] = new string(info.Namespaces[i].Name);
            // The expected order is ascending, with an empty name first.
            Assert.Equal(new[] { "", "Browse.Aviary", "Browse.Zoo", "Icons" }, namespaces);
            Assert.Equal(new[] { "Animal", "Color", "ILoud", "INoisy", "Point", "Zebra", "Zebra+Answer", "Zebra+Foal" }, Classes(&info, "Browse.Zoo"));
            // Freeing takes the address of the Namespaces pointer together with the count, and
            // nulls the pointer.
            Assert.Equal(0, free(&info.Namespaces, info.NumNamespaces));
            Assert.True(info.Namespaces == null);

            // An interface filter keeps ILoud and INoisy and drops Icons entirely, so a namespace
            // with no match is not listed at all.
            Assert.Equal(0, list(&info, (int)eClassFlags.kInterface));
            Assert.Equal(new[] { "ILoud", "INoisy" }, Classes(&info, "Browse.Zoo"));
            Assert.Null(Classes(&info, "Icons"));
            free(&info.Namespaces, info.NumNamespaces);

            // Combined flags must all hold. Zebra is a class but not nested and is dropped, while
            // the delegate Answer counts as a nested class.
            Assert.Equal(0, list(&info, (int)(eClassFlags.kClass | eClassFlags.kNested)));
            Assert.Equal(new[] { "Zebra+Answer", "Zebra+Foal" }, Classes(&info, "Browse.Zoo"));
            free(&info.Namespaces, info.NumNamespaces);
        }

        [Fact]
        public void ClassInfoOfANestedType()
        {
            LVClassInfo info;
            // The nested type is named with +, as Type.FullName writes it.
            Assert.Equal(0, Host.Slot<Host.ClassInfoFn>(Host.Setup->DNGetClassInfo)(Lib, Host.Str("Browse.Zoo.Zebra+Answer"), &info));
            Assert.Equal("Browse.Zoo.Zebra+Answer", new string(info.Name));
            Assert.Equal("System.MulticastDelegate", new string(info.BaseName));
            // A delegate reports kClass and kDelegate together, plus kNested for its outer Zebra.
            Assert.Equal(eClassFlags.kClass | eClassFlags.kDelegate | eClassFlags.kNested, (eClassFlags)info.Flags);
            Assert.Equal(0, Host.Slot<Host.FreeClassInfoFn>(Host.Setup->DNFreeLVClassInfo)(&info));

            // An unknown type name yields mgeTypeLoadFailure rather than an empty result.
            Assert.Equal((int)eDotNetLVErrors.mgeTypeLoadFailure,
                Host.Slot<Host.ClassInfoFn>(Host.Setup->DNGetClassInfo)(Lib, Host.Str("Browse.Zoo.Nothing"), &info));
        }

        /// <summary>
        /// The last argument chooses the listing: 1 gives methods and 0 gives constructors, as the
        /// two Zebra lists below show.
        /// </summary>
        static LVMethList* Methods(string typeName, bool loadMethods)
        {
            LVMethList* list = null;
            Assert.Equal(0, Host.Slot<Host.ListMethodsFn>(Host.Setup->DNListMethodsInClass)(Lib, Host.Str(typeName), &list, loadMethods ? 1 : 0));
            return list;
        }

        static LVMethInfo* Method(LVMethList* list, int i)
        {
            // pMList is an array of pointers to LVMethInfo, one per item.
            return ((LVMethInfo**)list->pMList)[i];
        }

        [Fact]
        public void MethodsAndConstructors()
        {
            LVMethList* list = Methods("Browse.Zoo.Zebra", true);
            var names = new string[list->nItems];
            for (int i = 0; i < names.Length; i++)
                names[i] = new string(Method(list, i)->Name);
            // Both Add overloads are kept. The indexer's accessors appear, but the property
            // accessor get_Stripes and the generic Echo do not.
            Assert.Equal(2, names.Count(n => n == "Add"));
            Assert.Contains("get_Item", names);
            Assert.Contains("set_Item", names);
            Assert.DoesNotContain("Echo", names);
            Assert.DoesNotContain("get_Stripes", names);

            // Looked up by name, because the order of the list is not asserted.
            var tryParse = Method(list, Array.IndexOf(names, "TryParse"));
            Assert.Equal(8, tryParse->Flags);
            // The bool return maps to the Boolean type code, and the out int parameter maps to
            // I32.
            Assert.Equal((int)LVTypeCode.Boolean, tryParse->ReturnType.LVType);
            Assert.Equal(2, tryParse->NumParams);
            Assert.Equal("value", new string(tryParse->Params[1]->Name));
            Assert.Equal(2, tryParse->Params[1]->Flags);  // out
            Assert.Equal((int)LVTypeCode.I32, tryParse->Params[1]->Type.LVType);
            Assert.Equal(0, Host.Slot<Host.FreeMethodsFn>(Host.Setup->DNFreeLVMethList)(list));

            list = Methods("Browse.Zoo.Zebra", false);
            // Zebra declares two constructors, with 0 and 1 parameters, so the counts sum to 1; a
            // constructor's return type is the class itself.
            Assert.Equal(2, list->nItems);
            Assert.Equal(1, Method(list, 0)->NumParams + Method(list, 1)->NumParams);
            Assert.Equal("Browse.Zoo.Zebra", new string(Method(list, 0)->ReturnType.TypeName));
            Host.Slot<Host.FreeMethodsFn>(Host.Setup->DNFreeLVMethList)(list);

            list = Methods("Browse.Zoo.Point", false);
            // Point declares no constructor, yet one entry named after the type, with no
            // parameters, is listed.
            Assert.Equal(1, list->nItems);
            Assert.Equal("Point", new string(Method(list, 0)->Name));
            Assert.Equal(0, Method(list, 0)->NumParams);
            Host.Slot<Host.FreeMethodsFn>(Host.Setup->DNFreeLVMethList)(list);

            LVMethList* none = null;
            // A missing type here reports mgeFailedToListMembers, a different code from the one
            // DNGetClassInfo returns.
            Assert.Equal((int)eDotNetLVErrors.mgeFailedToListMembers,
                Host.Slot<Host.ListMethodsFn>(Host.Setup->DNListMethodsInClass)(Lib, Host.Str("Browse.Zoo.Nothing"), &none, 1));
        }

        [Fact]
        public void PropertiesAndFieldsWithTheirFlags()
        {
            LVPropList* list = null;
            Assert.Equal(0, Host.Slot<Host.ListPropsFn>(Host.Setup->DNListPropsInClass)(Lib, Host.Str("Browse.Zoo.Zebra"), &list));
            var flags = new System.Collections.Generic.Dictionary<string, ePropFlags>();
            // Dictionary.Add throws on a repeated name, so this also checks that each member is
            // listed once.
            for (int i = 0; i < list->nItems; i++)
                flags.Add(new string(list->Items[i].Name), (ePropFlags)list->Items[i].Flags);
            // Fields and properties share one list; neither the indexer Item nor the event Asked
            // appears in it.
            Assert.Equal(new[] { "Count", "Kind", "Legs", "Stripes" }, flags.Keys.OrderBy(k => k));
            Assert.Equal(ePropFlags.kReadable | ePropFlags.kWritable, flags["Stripes"]);
            Assert.Equal(ePropFlags.kReadable | ePropFlags.kStatic, flags["Kind"]);
            // A readonly field is readable only; the static field Count is writable too, and both
            // carry kField.
            Assert.Equal(ePropFlags.kReadable | ePropFlags.kField, flags["Legs"]);
            Assert.Equal(ePropFlags.kReadable | ePropFlags.kWritable | ePropFlags.kStatic | ePropFlags.kField, flags["Count"]);
            Assert.Equal(0, Host.Slot<Host.FreePropsFn>(Host.Setup->DNFreeLVPropList)(list));
        }

        [Fact]
        public void EventsWithTheirHandlersParameters()
        {
            var listEvents = Host.Slot<Host.ListEventsFn>(Host.Setup->DNListEventsInClass);
            LVEventList* list = null;
            Assert.Equal(0, listEvents(Lib, Host.Str("Browse.Zoo.Zebra"), &list));
            LVEventInfo asked = list->Items[0];
            Assert.Equal(1, list->nItems);
            Assert.Equal("Asked", new string(asked.Name));
            // The handler type is the event's delegate, and the parameters come from that
            // delegate's signature: a ref string and a double.
            Assert.Equal("Browse.Zoo.Zebra+Answer", new string(asked.HandlerType.TypeName));
            Assert.Equal(2, asked.NumParams);
            Assert.Equal("question", new string(asked.Params[0]->Name));
            Assert.Equal(3, asked.Params[0]->Flags);  // in and out
            Assert.Equal((int)LVTypeCode.String, asked.Params[0]->Type.LVType);
            Assert.Equal((int)LVTypeCode.DBL, asked.Params[1]->Type.LVType);
            Assert.Equal(0, Host.Slot<Host.FreeEventsFn>(Host.Setup->DNFreeLVEventList)(list));

            // ILoud declares no event itself, so Noise is listed through the interface it
            // inherits.
            Assert.Equal(0, listEvents(Lib, Host.Str("Browse.Zoo.ILoud"), &list));
            Assert.Equal("Noise", new string(list->Items[0].Name));
            Host.Slot<Host.FreeEventsFn>(Host.Setup->DNFreeLVEventList)(list);
        }

        [Fact]
        public void InheritanceCheck()
        {
            var inherits = Host.Slot<Host.InheritsFn>(Host.Setup->DNClassInheritsFrom);
            // The base type is looked up in mscorlib, a different assembly from the derived one.
            LVAssembly* mscorlib = Host.Asm(typeof(object).Assembly);
            // Starts at -1, so both asserted values, 1 and 0, show that the call wrote it.
            int result = -1;
            // Answer derives from MulticastDelegate, which derives from Delegate, so the check
            // must follow more than one level.
            Assert.Equal(0, inherits(Lib, Host.Str("Browse.Zoo.Zebra+Answer"), mscorlib, Host.Str("System.Delegate"), &result));
            Assert.Equal(1, result);
            Assert.Equal(0, inherits(Lib, Host.Str("Browse.Zoo.Point"), mscorlib, Host.Str("System.Delegate"), &result));
            Assert.Equal(0, result);
        }

        [Fact]
        public void IconFromTheToolboxBitmap()
        {
            HICON__* icon = null;
            // The last argument is passed as null; the icon comes from the bitmap compiled in for
            // Icons.WithIcon.
            Assert.Equal(0, Host.Slot<Host.IconFn>(Host.Setup->DNGetIconForType)(Lib, Host.Str("Icons.WithIcon"), &icon, null));
            Assert.True(icon != null);
            using (var fromIcon = Icon.FromHandle((IntPtr)icon))
                Assert.Equal(16, fromIcon.Width);
        }

        [Fact]
        public void TypeInfoOfABoxedEnum()
        {
            LVTypeInfo info;
            // A boxed DayOfWeek reports its enum type name, its assembly and I32 for the
            // underlying int.
            Assert.Equal(0, Host.Slot<Host.TypeInfoFn>(Host.Setup->DNGetTypeInfoForObject)(Host.Id(DayOfWeek.Friday), &info, null));
            Assert.Equal("System.DayOfWeek", new string(info.TypeName));
            Assert.Equal(typeof(DayOfWeek).Assembly.FullName, new string((char*)info.AssemblyName));
            Assert.Equal((int)LVTypeCode.I32, info.LVType);
            // EnumInfo is an IntPtr that points to an LVEnumInfo with parallel Names and Values
            // arrays.
            LVEnumInfo* e = (LVEnumInfo*)info.EnumInfo;
            Assert.Equal(Enum.GetNames(typeof(DayOfWeek)), Strings(e->Names, e->NumItems));
            // Names follow Enum.GetNames order, so Friday's index gives its value, 5.
            Assert.Equal(5, e->Values[Array.IndexOf(Enum.GetNames(typeof(DayOfWeek)), "Friday")]);
            Assert.Equal(0, Host.Slot<Host.FreeTypeInfoFn>(Host.Setup->DNFreeLVTypeInfo)(&info));
            // Freeing resets both pointers in the caller's struct.
            Assert.True(info.TypeName == null && info.EnumInfo == IntPtr.Zero);

            // A rectangular int[2,3] is reported as an Array of rank 2 with I32 elements.
            Assert.Equal(0, Host.Slot<Host.TypeInfoFn>(Host.Setup->DNGetTypeInfoForObject)(Host.Id(new int[2, 3]), &info, null));
            Assert.Equal((int)LVTypeCode.Array, info.LVType);
            Assert.Equal(2, info.ArrayRank);
            Assert.Equal((int)LVTypeCode.I32, info.ElementLVType);
            Host.Slot<Host.FreeTypeInfoFn>(Host.Setup->DNFreeLVTypeInfo)(&info);
        }
    }
}
