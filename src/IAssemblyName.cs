/*
 * Declares the Fusion COM assembly-name interface, flag enums for its display and property calls,
 * and three delegate shapes for reflective get, set and invoke. The interface methods are bound by
 * their position in the COM vtable and return raw HRESULTs, so their declaration order must not
 * change.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.LabVIEW
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CD193BC0-B4BC-11d2-9833-00C04FC31D2E")]
    public interface IAssemblyName 
    {
		[PreserveSig]
		int SetProperty(int PropertyId, IntPtr pvProperty, int cbProperty);
        
		[PreserveSig]
		int GetProperty(int PropertyId, IntPtr pvProperty, ref int pcbProperty);

		/// <summary>
		/// Fills the COM slot of this name and is unrelated to the object finalizer.
		/// </summary>
		[PreserveSig]
		int Finalize();

		/// <summary>
		/// pccDisplayName carries the buffer capacity in characters going in, and the length
		/// written or needed coming out.
		/// </summary>
		[PreserveSig]
		int GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] StringBuilder pDisplayName, ref int pccDisplayName, int displayFlags);

		/// <summary>
		/// Holds a vtable slot so that the methods after it keep their positions.
		/// </summary>
		[PreserveSig]
		int Reserved(ref Guid guid,
			Object obj1, Object obj2,
			String string1,
			Int64 llFlags,
			IntPtr pvReserved, int cbReserved, ref IntPtr ppv);

		[PreserveSig]
		int GetName(ref int pccBuffer,
			StringBuilder pwzName);

		[PreserveSig]
		int GetVersion(ref int versionHi, ref int versionLow);

		[PreserveSig]
		int IsEqual(IAssemblyName pAsmName, int cmpFlags);

		[PreserveSig]
		int Clone(ref IAssemblyName ppAsmName);
    }

	[Flags]
	public enum AssemblyNameDisplayFlags 
	{
        VERSION = 0x01,
        CULTURE = 0x02,
        PUBLIC_KEY_TOKEN = 0x04,
        PROCESSORARCHITECTURE = 0x20,
        RETARGETABLE = 0x80,
        /// <summary>
        /// DISPLAY_NAME combines VERSION, CULTURE and PUBLIC_KEY_TOKEN: 0x01|0x02|0x04 = 0x07.
        /// </summary>
        DISPLAY_NAME = 0x07,
        /// <summary>
        /// ALL adds PROCESSORARCHITECTURE and RETARGETABLE to DISPLAY_NAME: 0x07|0x20|0x80 = 0xA7.
        /// </summary>
        ALL = 0xA7
    }

	public enum AssemblyNamePropertyFlags 
	{		
		PUBLIC_KEY = 0,
        PUBLIC_KEY_TOKEN = 1,
        HASH_VALUE = 2,
        NAME = 3,
        MAJOR_VERSION = 4,
        MINOR_VERSION = 5,
		BUILD_NUMBER = 6,
		REVISION_NUMBER = 7,
		CULTURE = 8,
        PROCESSOR_ID_ARRAY = 9,
        OSINFO_ARRAY = 10,
		HASH_ALGID = 11,
        ALIAS = 12,
        CODEBASE_URL = 13,
        CODEBASE_LASTMOD = 14,
		NULL_PUBLIC_KEY = 15,
		NULL_PUBLIC_KEY_TOKEN = 16,
        CUSTOM = 17,
        NULL_CUSTOM = 18,
        MVID = 19,
		/// <summary>
		/// Counts the property ids, one past the last one, rather than naming a property.
		/// </summary>
		MAX_PARAMS = 20
    }

	/// <summary>
	/// Shaped like PropertyInfo.GetValue with index arguments; the next two follow SetValue and
	/// MethodBase.Invoke.
	/// </summary>
	internal delegate object GetValueDelegate(object @object, object[] index);
	internal delegate void SetValueDelegate(object @object, object value, object[] index);
	internal delegate object InvokeDelegate(object @object, object[] parameters);
}
