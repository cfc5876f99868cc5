/*
 * Bit flags, combinable with OR, naming the Fusion assembly caches that an enumeration covers.
 */
using System;
using System.Runtime.CompilerServices;

namespace Fusion
{	
	[Flags]
	internal enum AssemblyCacheFlags
	{	
		ZAP = 0x1,
		GAC = 0x2,
		DOWNLOAD = 0x4,
	}
}
