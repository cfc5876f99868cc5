/*
 * A static constructor runs once, before Host is first used, so every test in the process shares
 * one Setup and the server started on it. After that, the DN fields of Setup hold service function
 * pointers. Tests turn them into callable delegates with Slot and the delegate types declared at
 * the end of the class. The remaining helpers convert test values into the native forms those
 * services take: UTF-16 strings in unmanaged memory, LVAssembly records of a strong name and a
 * codebase, type descriptors, LabVIEW string handles and integer object ids.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;
using System.Reflection;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;

namespace NationalInstruments.LabVIEW.Tests
{
    // Does LabVIEW's part: allocates the setup, starts the domain's server once for the
    // test process, and calls the services through the function pointers it got.
    public static unsafe class Host
    {
        /// <summary>
        /// Lives in unmanaged memory, so its address stays fixed for the server that keeps and
        /// fills it.
        /// </summary>
        public static readonly LVAppDomainSetup* Setup;

        static Host()
        {
            // AllocHGlobal does not zero memory, so the next line clears every field before the
            // few set here.
            Setup = (LVAppDomainSetup*)Marshal.AllocHGlobal(sizeof(LVAppDomainSetup));
            *Setup = default(LVAppDomainSetup);
            // A new CLR domain, with one resolve path: an assembly outside the probing path.
            Setup->bIsNewCLR = (uint)newCLRTypes.kNiNetNewCLRDomain;
            // Must match the single LVAssembly that assemblyArray points to.
            Setup->numberOfAssemblies = 1;
            // SetupLibName is the strong name of this compiled assembly: it has no key, so
            // PublicKeyToken=null and culture neutral, at version 1.0.0.0.
            Setup->assemblyArray = Asm(SetupLibName, Compile("SetupLib", "1.0.0.0"));
            // StartTests expects any later Initialize to throw, so this is the process's only
            // start.
            new CrossDomainServer().Initialize(1, (IntPtr)Setup);
        }

        public const string SetupLibName = "SetupLib, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";

        // Compiles a small assembly into a folder of its own, outside the probing path.
        public static string Compile(string name, string version, string source = "", string resource = null)
        {
            // A fresh GUID-named folder for each call lets repeated compiles of the same name
            // avoid sharing a path.
            string dir = Path.Combine(Path.GetTempPath(), "lvtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var parameters = new CompilerParameters(new[] { "System.dll", "System.Drawing.dll" }, Path.Combine(dir, name + ".dll"));
            if (resource != null)
                parameters.EmbeddedResources.Add(resource);
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[assembly: System.Reflection.AssemblyVersion(\"" + version + "\")] public class " + name + "Type {} " + source);
            // Only the first compiler error is reported.
            if (result.Errors.HasErrors)
                throw new InvalidOperationException(result.Errors[0].ToString());
            // Returns the full path of the built dll, for use as a codebase.
            return parameters.OutputAssembly;
        }

        public static T Slot<T>(IntPtr fn) where T : class
        {
            return NativeCall.Slot<T>(fn);
        }

        public static char* Str(string s)
        {
            // A null-terminated UTF-16 copy in unmanaged memory; the caller owns it.
            return (char*)Marshal.StringToHGlobalUni(s);
        }

        public static LVAssembly* Asm(string strongName, string codebase)
        {
            LVAssembly* a = (LVAssembly*)Marshal.AllocHGlobal(sizeof(LVAssembly));
            a->strongName = Str(strongName);
            // A null codebase stays a null pointer, distinct from an empty string.
            a->codebase = codebase == null ? null : Str(codebase);
            return a;
        }

        public static LVAssembly* Asm(Assembly assembly)
        {
            return Asm(assembly.FullName, assembly.Location);
        }

        public static int Id(object o)
        {
            return new ObjectId(o).ToNative();
        }

        public static object Target(int id)
        {
            return new ObjectId(id).Target;
        }

        /// <summary>
        /// The tests pass only a scalar code, so numDims stays 0 and element stays null.
        /// </summary>
        public static IlvTypeDescriptor* Td(LVTypeCode code, int numDims = 0, IlvTypeDescriptor* element = null)
        {
            IlvTypeDescriptor* td = (IlvTypeDescriptor*)Marshal.AllocHGlobal(sizeof(IlvTypeDescriptor));
            td->Code = code;
            td->NumDims = numDims;
            td->Element = element;
            return td;
        }

        public static LStr** NewString(string s)
        {
            // The handle holds a 4-byte count and then one byte per character: "hello" needs 9
            // bytes and gets cnt 5. Encoding.ASCII turns characters outside ASCII into '?'.
            LStr** h = (LStr**)DSNewHandle((UIntPtr)(uint)(4 + s.Length));
            (*h)->cnt = s.Length;
            Marshal.Copy(System.Text.Encoding.ASCII.GetBytes(s), 0, (IntPtr)(*h)->str, s.Length);
            return h;
        }

        // Reads a LabVIEW string handle and disposes of it.
        public static string TakeString(LStr** h)
        {
            // Reads exactly cnt bytes, so no terminator is needed. The handle is freed afterwards
            // and must not be read again.
            string s = new string((sbyte*)(*h)->str, 0, (*h)->cnt);
            DSDisposeHandle(h);
            return s;
        }

        /// <summary>
        /// Handle allocation and disposal from the LabVIEW runtime, used for the string handles
        /// exchanged with the server.
        /// </summary>
        [DllImport("lvrt.dll")]
        public static extern int DSDisposeHandle(void* h);

        [DllImport("lvrt.dll")]
        public static extern void* DSNewHandle(UIntPtr size);

        /// <summary>
        /// Each delegate mirrors the native signature of a service slot in LVAppDomainSetup and
        /// returns an int status. A non-null LStr*** errStrOut receives an error string handle on
        /// failure.
        /// </summary>
        public delegate int ListGACFn(LVAssemblyList** list);
        public delegate int ListLoadedFn(LVAssemblyInfoForDisplayList** list);
        public delegate int ReferencedFn(LVAssembly* asm, LVAssemblyList** list);
        public delegate int DiscoverFn(LVAssembly* asmIn, LVAssembly* asmOut, int* isDifferent);
        public delegate int FreeAssemblyFn(LVAssembly* asm);
        public delegate int ResolvePathsFn(LVAssembly** array, uint size);
        public delegate int LookupNameFn(char* path, char** fullName, LStr*** errStrOut);
        public delegate int ListClassesFn(LVAssemblyInfo* asm, int flags);
        public delegate int FreeNamespacesFn(LVNamespaceInfo** namespaces, int count);
        public delegate int ClassInfoFn(LVAssembly* asm, char* typeName, LVClassInfo* info);
        public delegate int FreeClassInfoFn(LVClassInfo* info);
        public delegate int ListMethodsFn(LVAssembly* asm, char* typeName, LVMethList** list, int loadMethods);
        public delegate int FreeMethodsFn(LVMethList* list);
        public delegate int ListPropsFn(LVAssembly* asm, char* typeName, LVPropList** list);
        public delegate int FreePropsFn(LVPropList* list);
        public delegate int ListEventsFn(LVAssembly* asm, char* typeName, LVEventList** list);
        public delegate int FreeEventsFn(LVEventList* list);
        public delegate int InheritsFn(LVAssembly* childAsm, char* childType, LVAssembly* parentAsm, char* parentType, int* result);
        public delegate int IconFn(LVAssembly* asm, char* typeName, HICON__** icon, LStr*** errStrOut);
        public delegate int TypeInfoFn(int objectId, LVTypeInfo* info, LStr*** errStrOut);
        public delegate int FreeTypeInfoFn(LVTypeInfo* info);
        public delegate int ToDNFn(void* data, IlvTypeDescriptor* td, LVAssembly* asm, char* typeName, int* objectId, LStr*** errStrOut);
        public delegate int ToLVFn(int* objectId, void* data, IlvTypeDescriptor* td, int freeData, LStr*** errStrOut);
        public delegate int GetIUnknownFn(int objectId, IUnknown** unknown, LStr*** errStrOut);
        public delegate int GetObjectFn(IUnknown* unknown, int* objectId, LStr*** errStrOut);
        public delegate int CreateFn(int isDesigntime, LVAssembly* asm, char* typeName, int numParams,
            int* paramFlags, int* paramData, int* instance, int licenseContext, LStr*** errStrOut);
        public delegate int CreateNewFn(int isDesigntime, int numParams, int* paramFlags, int* instance, int licenseContext,
            void** data, char** names, void** tds, LStr*** errStrOut);
        public delegate int InvokeFn(int invokeType, int objectId, char* methodName, int numParams, int* paramFlags,
            void** data, int nProps, char** propNames, int* isField, char** names, void** tds, LStr*** errStrOut);
        public delegate int PropNodeFn(int objectId, int invokeType, void** data, int* isRead, int* isField,
            int numItems, int* listCount, char** names, void** tds, LStr*** errStrOut);
        public delegate int InvokePropertyFn(int invokeType, LVAssembly* asm, char* typeName, int objectId, char* propertyName,
            int* param, LVAssembly* propTypeAsm, char* propTypeName, int getProp, IlvTypeDescriptor** td, LStr*** errStrOut);
        public delegate int GetSetFieldFn(int invokeType, LVAssembly* asm, char* typeName, int objectId, char* fieldName,
            int* param, int getField, LStr*** errStrOut);
        public delegate int RuntimeKeyFn(LVAssembly* asm, char* typeName, char** key, LStr*** errStrOut);
        public delegate int SetRuntimeKeyFn(LVAssembly* asm, char* typeName, char* key, LStr*** errStrOut);
        public delegate int CreateContextFn(int* context, int usageMode, LStr*** errStrOut);
        public delegate int DestroyContextFn(int context, LStr*** errStrOut);
        public delegate int SavedKeyFn(int context, LVAssembly* asm, char* typeName, char** key, LStr*** errStrOut);
        public delegate int SetSavedKeyFn(int context, LVAssembly* asm, char* typeName, char* key, LStr*** errStrOut);
        /// <summary>
        /// Note that cookie comes before userParam; EventTests relies on this order.
        /// </summary>
        public delegate int RegisterEventFn(int register, LVAssembly* asm, char* typeName, int objectId, uint type, uint flags,
            char* eventName, void* vi, void* cookie, void* userParam, LStr*** errStrOut);
        public delegate int CLRVersionFn(char** version);
        public delegate int IsDownCastOKFn(int objectId, LVAssembly* asm, char* typeName, int* isOK, LStr*** errStrOut);
        public delegate int CloseInstanceFn(int instance, int removeObjFromSyncInvokeTable);
    }
}
