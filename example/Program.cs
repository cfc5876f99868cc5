using System;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;

// Does LabVIEW's part: allocates the setup, starts the domain's server, and calls
// a few services through the function pointers that Initialize filled in.
unsafe static class Program
{
    delegate int CLRVersionFn(char** version);
    delegate int AssemblyListFn(LVAssemblyList** list);

    static int Main()
    {
        LVAppDomainSetup* setup = (LVAppDomainSetup*)Marshal.AllocHGlobal(sizeof(LVAppDomainSetup));
        *setup = default(LVAppDomainSetup);
        setup->bIsNewCLR = (uint)newCLRTypes.kNiNetNewCLRDomain;

        new CrossDomainServer().Initialize(1, (IntPtr)setup);

        char* version = null;
        NativeCall.Slot<CLRVersionFn>(setup->DNGetCLRVersion)(&version);
        Console.WriteLine("CLR version: " + new string(version));
        NativeCall.Slot<CLRVersionFn>(setup->DNFreeCLRVersion)(&version);

        LVAssemblyList* gac = null;
        NativeCall.Slot<AssemblyListFn>(setup->DNListAssembliesInGAC)(&gac);
        Console.WriteLine("Assemblies in the GAC: " + gac->NumItems);
        NativeCall.Slot<AssemblyListFn>(setup->DNFreeAssemblyList)(&gac);
        return 0;
    }
}
