using System;
using System.Reflection;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;

namespace NationalInstruments.LabVIEW.Tests
{
    // Does LabVIEW's part: allocates the setup, starts the domain's server once for the
    // test process, and calls the services through the function pointers it got.
    public static unsafe class Host
    {
        public static readonly LVAppDomainSetup* Setup;

        static Host()
        {
            Setup = (LVAppDomainSetup*)Marshal.AllocHGlobal(sizeof(LVAppDomainSetup));
            *Setup = default(LVAppDomainSetup);
            new CrossDomainServer().Initialize(1, (IntPtr)Setup);
        }

        public static T Slot<T>(IntPtr fn) where T : class
        {
            return NativeCall.Slot<T>(fn);
        }

        public static char* Str(string s)
        {
            return (char*)Marshal.StringToHGlobalUni(s);
        }

        public static LVAssembly* Asm(string strongName, string codebase)
        {
            LVAssembly* a = (LVAssembly*)Marshal.AllocHGlobal(sizeof(LVAssembly));
            a->strongName = Str(strongName);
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

        // Reads a LabVIEW string handle and disposes of it.
        public static string TakeString(LStr** h)
        {
            string s = new string((sbyte*)(*h)->str, 0, (*h)->cnt);
            DSDisposeHandle(h);
            return s;
        }

        [DllImport("lvrt.dll")]
        public static extern int DSDisposeHandle(void* h);

        [DllImport("lvrt.dll")]
        public static extern void* DSNewHandle(UIntPtr size);

        public delegate int CLRVersionFn(char** version);
        public delegate int IsDownCastOKFn(int objectId, LVAssembly* asm, char* typeName, int* isOK, LStr*** errStrOut);
        public delegate int CloseInstanceFn(int instance, int removeObjFromSyncInvokeTable);
    }
}
