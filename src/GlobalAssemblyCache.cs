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
			int hresult = 0;
			IAssemblyEnum enumerator = null;
		
			hresult = FusionFunctions.CreateAssemblyEnum(ref enumerator, new IntPtr(0), null, AssemblyCacheFlags.GAC, new IntPtr(0));
			
			if(hresult < 0) 
			{
				Marshal.ThrowExceptionForHR(hresult);
			}

            return enumerator;
        }
	}
}
