/*
 * Drives the server's creation, method, property, field and licensing services through Setup's
 * slots, using the sample types declared here. Arguments travel as parallel native arrays: a flag
 * per parameter, a data pointer or object id per parameter, and a type descriptor each. A flat
 * name list gives three strings per type, built with T and Concat. Create and Invoke wrap the slot
 * calls and turn the error handle into a string. Create returns a negated status on failure, and
 * Invoke throws on failure.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Xunit;

namespace NationalInstruments.LabVIEW.Tests
{
    public class Counter
    {
        public Counter() {}
        /// <summary>
        /// The out parameter lets the creation test check that a FOUT argument comes back as a new
        /// object id.
        /// </summary>
        public Counter(int start, out string note) { Value = start; note = "started at " + start; }
        public int Value { get; set; }
        public string Label { get; set; }
        public string Name = "counter";
        /// <summary>
        /// Returns a new Counter one higher on each read; the dotted-name tests depend on this.
        /// Value 4 gives 5, and Value 5 gives TryTake a base of 6.
        /// </summary>
        public Counter Next { get { return new Counter { Value = Value + 1 }; } }
        public static int Twice(int x) { return 2 * x; }
        /// <summary>
        /// left = Value - n, and the result is whether left is non-negative: Value 5 and n 3 give
        /// left 2 and true.
        /// </summary>
        public bool TryTake(int n, out int left) { left = Value - n; return left >= 0; }
    }

    /// <summary>
    /// Has no constructor, so a zero-parameter create must produce default(Pair).
    /// </summary>
    public struct Pair { public int A; }

    // On Box<int>, Put(T) and Put(int) take the same arguments.
    public class Box<T>
    {
        public string Put(string x) { return "string"; }
        public string Put(T x) { return "T"; }
        /// <summary>
        /// Given int names and an int descriptor, the server must pick this overload rather than
        /// Put(T); the test expects "int".
        /// </summary>
        public string Put(int x) { return "int"; }
    }

    // A control whose members must be called through its ISynchronizeInvoke.
    public class Widget : ISynchronizeInvoke
    {
        /// <summary>
        /// Counts calls routed through Invoke; InvokeRequired is always true, so each call on a
        /// Widget asks to be marshalled.
        /// </summary>
        public int Invoked;
        public int Ping(int x) { return x + 1; }
        public bool InvokeRequired { get { return true; } }
        /// <summary>
        /// Runs the delegate synchronously on the calling thread and returns its result.
        /// </summary>
        public object Invoke(Delegate method, object[] args) { Invoked++; return method.DynamicInvoke(args); }
        public IAsyncResult BeginInvoke(Delegate method, object[] args) { throw new NotSupportedException(); }
        public object EndInvoke(IAsyncResult result) { throw new NotSupportedException(); }
    }

    [LicenseProvider(typeof(KeyProvider))]
    public class Licensed
    {
        /// <summary>
        /// Validate throws a LicenseException when KeyProvider refuses a licence, so construction
        /// fails without the key.
        /// </summary>
        public Licensed() { LicenseManager.Validate(typeof(Licensed), this); }
    }

    // Grants a licence when the context holds the component's key.
    public class KeyProvider : LicenseProvider
    {
        public const string Key = "open-sesame";
        class KeyLicense : License
        {
            public override string LicenseKey { get { return Key; } }
            public override void Dispose() {}
        }
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            // The key saved in the context for this type decides the outcome. The exception text
            // "no key for Licensed" is what the licensing test looks for in the create error.
            if (context.GetSavedLicenseKey(type, null) == Key)
                return new KeyLicense();
            if (allowExceptions)
                throw new LicenseException(type, instance, "no key for " + type.Name);
            return null;
        }
    }

    public unsafe class ObjectTests
    {
        /// <summary>
        /// LVAssembly records for this test assembly and for the core library, built once and
        /// shared by the tests.
        /// </summary>
        static readonly LVAssembly* Self = Host.Asm(typeof(Counter).Assembly);
        static readonly LVAssembly* Mscorlib = Host.Asm(typeof(object).Assembly);
        static IlvTypeDescriptor* I32 = Host.Td(LVTypeCode.I32);
        static IlvTypeDescriptor* Str = Host.Td(LVTypeCode.String);
        const int FOUT = (int)eParamflags.PARAMFLAG_FOUT;

        // Type name, assembly name, assembly path: as LabVIEW lays out each type.
        static string[] T(Type type)
        {
            // For example, T(typeof(int)) gives "System.Int32", the core library's full name and
            // its file path.
            return new[] { type.FullName, type.Assembly.FullName, type.Assembly.Location };
        }

        static string[] Concat(params string[][] parts)
        {
            var all = new System.Collections.Generic.List<string>();
            foreach (string[] part in parts)
                all.AddRange(part);
            return all.ToArray();
        }

        /// <summary>
        /// On success it returns the new instance's object id; on failure it returns the negated
        /// status, so status 5 becomes -5 and callers test for &lt; 0.
        /// </summary>
        static int Create(string typeName, int numParams, int* flags, int* data, int licenseContext, out string error)
        {
            int instance = 0;
            LStr** err = null;
            int rt = Host.Slot<Host.CreateFn>(Host.Setup->DNCreateInstanceInDomain)(0, Self, Host.Str(typeName), numParams, flags, data, &instance, licenseContext, &err);
            error = err == null ? null : Host.TakeString(err);
            return rt == 0 ? instance : -rt;
        }

        [Fact]
        public void CreateWithObjectIdsWithLabVIEWDataAndAStructsDefault()
        {
            string error;
            // Parameter 0 is an input and parameter 1 is FOUT. In data, input values are object
            // ids, and the zero slot receives the id of the out string.
            int* flags = stackalloc int[] { 0, FOUT };
            int* data = stackalloc int[] { Host.Id(5), 0 };
            var counter = (Counter)Host.Target(Create(typeof(Counter).FullName, 2, flags, data, 0, out error));
            Assert.Equal(5, counter.Value);
            Assert.Equal("started at 5", Host.Target(data[1]));

            int seven = 7, instance = 0;
            LStr** note = null;
            // The newer entry point takes raw data pointers with a descriptor each, instead of
            // object ids. Names are three for the created type, then three per parameter. The out
            // string arrives as a LabVIEW string handle in `note`.
            Assert.Equal(0, Host.Slot<Host.CreateNewFn>(Host.Setup->DNCreateInstanceInDomainNew)(0, 2, flags, &instance, 0,
                NativeCall.Pointers((IntPtr)(&seven), (IntPtr)(&note)), NativeCall.Strings(Concat(T(typeof(Counter)), T(typeof(int)), T(typeof(string)))),
                NativeCall.Pointers((IntPtr)I32, (IntPtr)Str), null));
            Assert.Equal(7, ((Counter)Host.Target(instance)).Value);
            Assert.Equal("started at 7", Host.TakeString(note));

            // Zero parameters with null flags and data still creates a value type.
            Assert.Equal(default(Pair), Host.Target(Create(typeof(Pair).FullName, 0, null, null, 0, out error)));
        }

        /// <summary>
        /// Throws with "status: text" on any nonzero status, taking the error handle, so it returns
        /// only 0.
        /// </summary>
        static int Invoke(int invokeType, int objectId, string method, int numParams, int* flags, void** data,
            string[] names, void** tds, int nProps = 0, char** propNames = null, int* isField = null)
        {
            LStr** err = null;
            int rt = Host.Slot<Host.InvokeFn>(Host.Setup->DNInvokeMethod)(invokeType, objectId, Host.Str(method), numParams, flags,
                data, nProps, propNames, isField, NativeCall.Strings(names), tds, &err);
            if (rt != 0)
                throw new InvalidOperationException(rt + ": " + Host.TakeString(err));
            return rt;
        }

        [Fact]
        public void InvokeStaticInstanceAndAfterADottedProperty()
        {
            // Slot 0 is the return value (FOUT), slot 1 an input and slot 2 an output; Twice uses
            // only the first two.
            int* flags = stackalloc int[] { FOUT, 0, FOUT };
            int result = 0, x = 21;
            // Invoke type 1 with object id 0 calls a static method; the names are the declaring
            // type, the return type and the argument type. Twice(21) gives 42.
            Invoke(1, 0, "Twice", 2, flags, NativeCall.Pointers((IntPtr)(&result), (IntPtr)(&x)),
                Concat(T(typeof(Counter)), T(typeof(int)), T(typeof(int))), NativeCall.Pointers((IntPtr)I32, (IntPtr)I32));
            Assert.Equal(42, result);

            int counter = Host.Id(new Counter { Value = 5 });
            byte taken = 0;
            int n = 3, left = 0;
            var boolTd = Host.Td(LVTypeCode.Boolean);
            string[] tryTake = Concat(T(typeof(Counter)), T(typeof(bool)), T(typeof(int)), T(typeof(int)));
            // Invoke type 0 on an instance: the bool return arrives as byte 1, and left = 5 - 3 =
            // 2.
            Invoke(0, counter, "TryTake", 3, flags, NativeCall.Pointers((IntPtr)(&taken), (IntPtr)(&n), (IntPtr)(&left)),
                tryTake, NativeCall.Pointers((IntPtr)boolTd, (IntPtr)I32, (IntPtr)I32));
            Assert.Equal(1, taken);
            Assert.Equal(2, left);

            // counter.Next.TryTake(3, out left): the dotted names start at propArr[3], their descriptors at tdrArr[3].
            int* isField = stackalloc int[] { 0 };
            // One property in the path, read as a property since isField[0] is 0. Next has Value
            // 6, so left = 6 - 3 = 3. The descriptor list is padded with a zero entry at index 3,
            // and the name list with three nulls.
            Invoke(0, counter, "TryTake", 3, flags, NativeCall.Pointers((IntPtr)(&taken), (IntPtr)(&n), (IntPtr)(&left)),
                tryTake, NativeCall.Pointers((IntPtr)boolTd, (IntPtr)I32, (IntPtr)I32, IntPtr.Zero), 1,
                NativeCall.Strings(Concat(new string[3], new[] { "Next" }, T(typeof(Counter)))), isField);
            Assert.Equal(3, left);

            void** resultData = NativeCall.Pointers((IntPtr)(&result));
            // An unknown method name fails with status 1058, and the message names the method.
            var e = Assert.Throws<InvalidOperationException>(() => Invoke(0, counter, "NoSuch", 1, flags,
                resultData, Concat(T(typeof(Counter)), T(typeof(int))), NativeCall.Pointers((IntPtr)I32)));
            Assert.StartsWith("1058: ", e.Message);
            Assert.Contains("NoSuch", e.Message);
        }

        [Fact]
        public void InvokeOnAGenericTypeTakesTheOverloadOfTheGivenTypes()
        {
            int* flags = stackalloc int[] { FOUT, 0 };
            LStr** result = null;
            int x = 1;
            // On Box<int>, Put(T) and Put(int) both take an int; the call passes int descriptors
            // and names and checks which overload ran.
            Invoke(0, Host.Id(new Box<int>()), "Put", 2, flags, NativeCall.Pointers((IntPtr)(&result), (IntPtr)(&x)),
                Concat(T(typeof(Box<int>)), T(typeof(string)), T(typeof(int))), NativeCall.Pointers((IntPtr)Str, (IntPtr)I32));
            Assert.Equal("int", Host.TakeString(result));
        }

        [Fact]
        public void InstanceMethodRunsThroughTheControlsSynchronizeInvoke()
        {
            var widget = new Widget();
            int* flags = stackalloc int[] { FOUT, 0 };
            int result = 0, x = 1;
            Invoke(0, Host.Id(widget), "Ping", 2, flags, NativeCall.Pointers((IntPtr)(&result), (IntPtr)(&x)),
                Concat(T(typeof(Widget)), T(typeof(int)), T(typeof(int))), NativeCall.Pointers((IntPtr)I32, (IntPtr)I32));
            Assert.Equal(2, result);
            // Ping's result 2 comes from x + 1, and Invoked == 1 shows the call went through the
            // widget's Invoke.
            Assert.Equal(1, widget.Invoked);
        }

        [Fact]
        public void PropertyNodeWritesReadsAndFollowsDottedNames()
        {
            var counter = new Counter { Value = 4 };
            LStr** label = Host.NewString("hello");
            LStr** name = null;
            int value = 0, nextValue = 0;
            // One entry per item: write Label, then read Value, Name and Next.Value.
            int* isRead = stackalloc int[] { 0, 1, 1, 1 };
            // One flag per name in the flattened paths (Label, Value, Name, Next, Value); only
            // Name is a field.
            int* isField = stackalloc int[] { 0, 0, 1, 0, 0 };
            // Counts the names in each item's path; the last item is the two-step Next.Value, and
            // the counts sum to the five isField entries.
            int* listCount = stackalloc int[] { 1, 1, 1, 2 };
            // The object's type comes first, then each path name followed by its own type triple.
            string[] names = Concat(T(typeof(Counter)),
                new[] { "Label" }, T(typeof(string)), new[] { "Value" }, T(typeof(int)), new[] { "Name" }, T(typeof(string)),
                new[] { "Next" }, T(typeof(Counter)), new[] { "Value" }, T(typeof(int)));
            LStr** err = null;
            int rt = Host.Slot<Host.PropNodeFn>(Host.Setup->DNPropNodeSetGet)(Host.Id(counter), 0,
                NativeCall.Pointers((IntPtr)(&label), (IntPtr)(&value), (IntPtr)(&name), (IntPtr)(&nextValue)),
                isRead, isField, 4, listCount, NativeCall.Strings(names), NativeCall.Pointers((IntPtr)Str, (IntPtr)I32, (IntPtr)Str, (IntPtr)I32), &err);
            Assert.True(rt == 0, err == null ? rt.ToString() : Host.TakeString(err));
            Assert.Equal("hello", counter.Label);
            Assert.Equal(4, value);
            Assert.Equal("counter", Host.TakeString(name));
            // Next returns a new Counter with Value 4 + 1 = 5.
            Assert.Equal(5, nextValue);
        }

        [Fact]
        public void InvokePropertyAndGetSetFieldThroughTheirSlots()
        {
            int counter = Host.Id(new Counter { Value = 9 });
            int param = 0;
            IlvTypeDescriptor* td = I32;
            var invokeProperty = Host.Slot<Host.InvokePropertyFn>(Host.Setup->DNInvokeProperty);
            // getProp 1 reads Value; param receives the object id of the boxed 9. The property
            // type is System.Int32 in the core library.
            Assert.Equal(0, invokeProperty(0, Self, Host.Str(typeof(Counter).FullName), counter, Host.Str("Value"),
                &param, Mscorlib, Host.Str("System.Int32"), 1, &td, null));
            Assert.Equal(9, Host.Target(param));

            LStr** err = null;
            // A missing property also fails with 1058, and that code appears in the error text.
            Assert.Equal(1058, invokeProperty(0, Self, Host.Str(typeof(Counter).FullName), counter, Host.Str("NoSuch"),
                &param, Mscorlib, Host.Str("System.Int32"), 1, &td, &err));
            Assert.Contains("1058", Host.TakeString(err));

            param = Host.Id("renamed");
            var getSetField = Host.Slot<Host.GetSetFieldFn>(Host.Setup->DNGetSetField);
            // getField 0 writes the field Name from the object id held in param.
            Assert.Equal(0, getSetField(0, Self, Host.Str(typeof(Counter).FullName), counter, Host.Str("Name"), &param, 0, null));
            Assert.Equal("renamed", ((Counter)Host.Target(counter)).Name);
        }

        static string Bstr(char* bstr)
        {
            // License keys come back as BSTRs.
            return Marshal.PtrToStringBSTR((IntPtr)bstr);
        }

        [Fact]
        public void LicensedComponentNeedsItsKeyInTheContext()
        {
            string typeName = typeof(Licensed).FullName;
            int withKey = 0, withoutKey = 0;
            // Two contexts are created, and the key is saved only in withKey, so creation succeeds
            // only under that context.
            Assert.Equal(0, Host.Slot<Host.CreateContextFn>(Host.Setup->DNCreateLicenseContext)(&withKey, 0, null));
            Assert.Equal(0, Host.Slot<Host.CreateContextFn>(Host.Setup->DNCreateLicenseContext)(&withoutKey, 0, null));
            // The key is passed as a BSTR.
            Assert.Equal(0, Host.Slot<Host.SetSavedKeyFn>(Host.Setup->DNSetSavedLicenseKey)(withKey, Self, Host.Str(typeName),
                (char*)Marshal.StringToBSTR(KeyProvider.Key), null));
            char* key = null;
            Assert.Equal(0, Host.Slot<Host.SavedKeyFn>(Host.Setup->DNGetSavedLicenseKey)(withKey, Self, Host.Str(typeName), &key, null));
            Assert.Equal(KeyProvider.Key, Bstr(key));

            string error;
            Assert.IsType<Licensed>(Host.Target(Create(typeName, 0, null, null, withKey, out error)));
            // Without the key, creation fails, giving a negative result, and the error carries
            // KeyProvider's exception text.
            Assert.True(Create(typeName, 0, null, null, withoutKey, out error) < 0);
            Assert.Contains("no key for Licensed", error);

            Assert.Equal(0, Host.Slot<Host.DestroyContextFn>(Host.Setup->DNDestroyLicenseContext)(withKey, null));
            Assert.Equal(0, Host.Slot<Host.DestroyContextFn>(Host.Setup->DNDestroyLicenseContext)(withoutKey, null));
        }

        [Fact]
        public void RuntimeKeySetThenRead()
        {
            char* typeName = Host.Str(typeof(Counter).FullName);
            // The runtime key is stored per assembly and type, without a license context, and read
            // back unchanged.
            Assert.Equal(0, Host.Slot<Host.SetRuntimeKeyFn>(Host.Setup->DNSetRuntimeLicenseKey)(Self, typeName, (char*)Marshal.StringToBSTR("rt-key"), null));
            char* key = null;
            Assert.Equal(0, Host.Slot<Host.RuntimeKeyFn>(Host.Setup->DNGetRuntimeLicenseKey)(Self, typeName, &key, null));
            Assert.Equal("rt-key", Bstr(key));
        }
    }
}
