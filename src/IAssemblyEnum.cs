/*
 * COM declaration of the Fusion assembly enumerator. PreserveSig makes each method return its raw
 * HRESULT instead of throwing, so callers check results themselves. GetNextAssembly writes the
 * next name into the passed reference.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{	
	[ComImport]
    [Guid("21b8916c-f28e-11d2-a473-00c04f8ef448")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]	
	public interface IAssemblyEnum 
	{
        [PreserveSig]
        int GetNextAssembly(
			IntPtr pvReserved,
			[In, Out] ref IAssemblyName ppName,
			int flags);
        
		[PreserveSig]
        int Reset();
    
        [PreserveSig]
		int Clone(ref IAssemblyEnum ppEnum);
	}
}
