/*
 * Exposes the native fusion.dll CreateAssemblyEnum entry point, which fills the passed reference
 * with a COM enumerator and returns an HRESULT.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;

namespace Fusion 
{
	internal sealed class FusionFunctions 
	{	
		[DllImport("fusion.dll")]
		public static extern int CreateAssemblyEnum([In, Out] ref IAssemblyEnum ppEnum, IntPtr pUnkReserved, IAssemblyName pName, AssemblyCacheFlags flags, IntPtr pvReserved);
	}
}
