/*
 * Plays the host's side against CrossDomainServer. It allocates and zeroes an LVAppDomainSetup,
 * lets Initialize fill in its function-pointer slots, and then calls those slots through delegates
 * built by NativeCall.Slot. Each query passes a pointer for the callee to fill, and the matching
 * free slot releases it afterwards. The object calls create, use and close a StringBuilder by
 * refnum.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;

// Does LabVIEW's part: allocates the setup, starts the domain's server, and calls
// a few services through the function pointers that Initialize filled in.
unsafe static class Program
{
    /// <summary>
    /// Each delegate mirrors the signature of one setup slot, so NativeCall.Slot can emit a Cdecl
    /// calli with exactly these parameter types.
    /// </summary>
    delegate int CLRVersionFn(char** version);
    delegate int AssemblyListFn(LVAssemblyList** list);
    delegate int CreateFn(int isDesigntime, int numParams, int* paramFlags, int* instance, int licenseContext,
        void** data, char** names, void** tds, LStr*** errStrOut);
    delegate int InvokeFn(int invokeType, int objectId, char* methodName, int numParams, int* paramFlags,
        void** data, int nProps, char** propNames, int* isField, char** names, void** tds, LStr*** errStrOut);
    delegate int CloseFn(int instance, int removeFromSyncTable);

    // A LabVIEW string handle holding s.
    [DllImport("lvrt.dll")] static extern LStr** DSNewHandle(UIntPtr size);
    /// <summary>
    /// The handle holds a 4-byte count followed by the bytes, so "Hello" takes 4 + 5 = 9 bytes with
    /// cnt 5. Characters outside ASCII are written as '?'.
    /// </summary>
    static LStr** NewString(string s)
    {
        LStr** h = DSNewHandle((UIntPtr)(uint)(4 + s.Length));
        (*h)->cnt = s.Length;
        Marshal.Copy(System.Text.Encoding.ASCII.GetBytes(s), 0, (IntPtr)(*h)->str, s.Length);
        return h;
    }

    static int Main()
    {
        // AllocHGlobal does not zero memory, hence the default assignment before Initialize reads
        // and fills the struct.
        LVAppDomainSetup* setup = (LVAppDomainSetup*)Marshal.AllocHGlobal(sizeof(LVAppDomainSetup));
        *setup = default(LVAppDomainSetup);
        setup->bIsNewCLR = (uint)newCLRTypes.kNiNetNewCLRDomain;

        new CrossDomainServer().Initialize(1, (IntPtr)setup);

        // The callee sets version, and the same address goes to the free slot afterwards; the GAC
        // list below follows the same pattern.
        char* version = null;
        NativeCall.Slot<CLRVersionFn>(setup->DNGetCLRVersion)(&version);
        Console.WriteLine("CLR version: " + new string(version));
        NativeCall.Slot<CLRVersionFn>(setup->DNFreeCLRVersion)(&version);

        LVAssemblyList* gac = null;
        NativeCall.Slot<AssemblyListFn>(setup->DNListAssembliesInGAC)(&gac);
        Console.WriteLine("Assemblies in the GAC: " + gac->NumItems);
        NativeCall.Slot<AssemblyListFn>(setup->DNFreeAssemblyList)(&gac);

        // A StringBuilder made from a string, Append and ToString invoked on it, then closed.
        string corlib = typeof(object).Assembly.FullName;
        IlvTypeDescriptor str = new IlvTypeDescriptor { Code = LVTypeCode.String };
        IlvTypeDescriptor refnum = new IlvTypeDescriptor { Code = LVTypeCode.DotNetRefnum };
        // Index 0 marks an output and index 1 an input. Create passes pFlags + 1 for its single
        // input string, Append passes both (the return value out, the string in), and ToString
        // passes only the first, for its returned string.
        int[] flags = { (int)eParamflags.PARAMFLAG_FOUT, 0 };
        LStr** text = NewString("Hello");
        int builder = 0, appended = 0;
        fixed (int* pFlags = flags)
        {
            // Names come in triples of type, assembly and null: first the class, then one triple
            // per parameter. The data array holds each argument's address, tds holds one
            // descriptor per parameter, and the new refnum lands in builder.
            NativeCall.Slot<CreateFn>(setup->DNCreateInstanceInDomainNew)(0, 1, pFlags + 1, &builder, 0,
                NativeCall.Pointers((IntPtr)(&text)), NativeCall.Strings("System.Text.StringBuilder", corlib, null, "System.String", corlib, null),
                NativeCall.Pointers((IntPtr)(&str)), null);
            text = NewString(", LabVIEW");
            var invoke = NativeCall.Slot<InvokeFn>(setup->DNInvokeMethod);
            // Append's returned StringBuilder comes back as a second refnum in appended, which is
            // why both refnums are closed below.
            invoke(0, builder, (char*)Marshal.StringToHGlobalUni("Append"), 2, pFlags,
                NativeCall.Pointers((IntPtr)(&appended), (IntPtr)(&text)), 0, null, null,
                NativeCall.Strings("System.Text.StringBuilder", corlib, null, "System.Text.StringBuilder", corlib, null, "System.String", corlib, null),
                NativeCall.Pointers((IntPtr)(&refnum), (IntPtr)(&str)), null);
            // The result is written through &text, so text now holds the handle with the built
            // string.
            invoke(0, builder, (char*)Marshal.StringToHGlobalUni("ToString"), 1, pFlags,
                NativeCall.Pointers((IntPtr)(&text)), 0, null, null,
                NativeCall.Strings("System.Text.StringBuilder", corlib, null, "System.String", corlib, null),
                NativeCall.Pointers((IntPtr)(&str)), null);
        }
        // Reads cnt bytes of the handle as 8-bit characters, the same way NewString wrote them.
        Console.WriteLine("StringBuilder: " + new string((sbyte*)(*text)->str, 0, (*text)->cnt));
        NativeCall.Slot<CloseFn>(setup->DNCloseObject)(appended, 0);
        NativeCall.Slot<CloseFn>(setup->DNCloseObject)(builder, 0);
        return 0;
    }
}
