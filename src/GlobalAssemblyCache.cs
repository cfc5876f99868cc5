/*
 * Opens an enumerator over the global assembly cache by calling the native Fusion function with no
 * name filter.
 */
using System;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Fusion;

namespace NationalInstruments.LabVIEW
{
	public sealed class GlobalAssemblyCache
	{
		public static IAssemblyEnum GetAssemblyEnumerator() 
		{
			IAssemblyEnum enumerator = null;
		
			int hresult = FusionFunctions.CreateAssemblyEnum(ref enumerator, IntPtr.Zero, null, AssemblyCacheFlags.GAC, IntPtr.Zero);
			
			// Negative HRESULTs signal failure and become managed exceptions, while success codes
			// fall through.
			if(hresult < 0) 
			{
				Marshal.ThrowExceptionForHR(hresult);
			}

            return enumerator;
        }
	}
}
