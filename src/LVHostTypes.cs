namespace NationalInstruments.LabVIEW
{
using System;
using System.Runtime.InteropServices;

   // The structures that LabVIEW (the host) and this assembly share. LabVIEW allocates
   // the setup and the assembly descriptions; the lists are C memory that this assembly
   // allocates and that LabVIEW hands back through the matching Free slot.

   #region Setup

   public enum newCLRTypes
      {
      kNiNetExistingCLRDomain = 0,
      kNiNetNewCLRDomain = 1
      }

   /// <summary>
   /// Field order and sizes must match the host's C struct, because adding or moving a slot shifts
   /// every later offset. With 44 function pointers the struct is 368 bytes on 64-bit (16 + 44 x 8)
   /// and 188 on 32-bit (12 + 44 x 4).
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVAppDomainSetup
      {
      /// <summary>
      /// A four-byte uint rather than bool, so the pointer after numberOfAssemblies lands at offset
      /// 8 on 64-bit with no padding.
      /// </summary>
      public uint bIsNewCLR;
      public int numberOfAssemblies;
      /// <summary>
      /// Holds numberOfAssemblies entries.
      /// </summary>
      public LVAssembly * assemblyArray;

      // One function pointer per service, filled by CrossDomainServer.Initialize.
      public IntPtr DNGetCLRVersion;
      public IntPtr DNFreeCLRVersion;
      public IntPtr DNListAssembliesInGAC;
      public IntPtr DNListAllLoadedAssemblies;
      public IntPtr DNGetReferencedAssemblies;
      public IntPtr DNFreeAssemblyList;
      public IntPtr DNFreeAssemblyInfoForDisplayList;
      public IntPtr DNDiscoverAssembly;
      public IntPtr DNFreeAssembly;
      public IntPtr DNLookupAssemblyName;
      public IntPtr DNGetClassInfo;
      public IntPtr DNFreeLVClassInfo;
      public IntPtr DNListClassesInAssembly;
      public IntPtr DNFreeNamespaceArray;
      public IntPtr DNListMethodsInClass;
      public IntPtr DNFreeLVMethList;
      public IntPtr DNListPropsInClass;
      public IntPtr DNFreeLVPropList;
      public IntPtr DNListEventsInClass;
      public IntPtr DNFreeLVEventList;
      public IntPtr DNClassInheritsFrom;
      public IntPtr DNGetIconForType;
      public IntPtr DNGetRuntimeLicenseKey;
      public IntPtr DNSetRuntimeLicenseKey;
      public IntPtr DNCreateInstanceInDomain;
      public IntPtr DNCreateInstanceInDomainNew;
      public IntPtr DNPropNodeSetGet;
      public IntPtr DNInvokeMethod;
      public IntPtr DNRegisterEvent;
      public IntPtr DNGetTypeInfoForObject;
      public IntPtr DNFreeLVTypeInfo;
      public IntPtr DNGetIUnknownForObject;
      public IntPtr DNGetObjectForIUnknown;
      public IntPtr DNConvertToDNType;
      public IntPtr DNConvertToLVType;
      public IntPtr DNIsDownCastOK;
      public IntPtr DNCloseObject;
      public IntPtr DNCreateLicenseContext;
      public IntPtr DNDestroyLicenseContext;
      public IntPtr DNGetSavedLicenseKey;
      public IntPtr DNSetSavedLicenseKey;
      public IntPtr DNSetAssemblyResolvePaths;
      public IntPtr DNInvokeProperty;
      public IntPtr DNGetSetField;
      }

   #endregion

   #region Errors and flags

   /// <summary>
   /// 1308 is absent here because DNErrorCode.ErrInternalCSharp holds it.
   /// </summary>
   public enum eDotNetLVErrors
      {
      Success = 0,
      mgeInvalidParameter = 1,
      mgeCouldNotLoadAssembly = 1301,
      mgeTypeLoadFailure = 1302,
      mgeFailedToListMembers = 1303,
      mgeFailedToListProperties = 1304,
      mgeFailedToListEvents = 1305,
      kDotNetLoadFailure = 1306,
      kDotNetLoadDispatchFailure = 1307,
      mgeDataConversionFailure = 1309
      }

   public static class DNErrorCode
      {
      public const int ErrInternalCSharp = 1308;
      }

   // OLE's PARAMFLAG values, as LabVIEW passes them for each parameter.
   public enum eParamflags
      {
      /// <summary>
      /// PARAMFLAG bits combine, so test each with a bitwise AND.
      /// </summary>
      PARAMFLAG_FOUT = 0x2,
      PARAMFLAG_FHASDEFAULT = 0x20
      }

   #endregion

   #region Assemblies

   // Strings are zero-terminated UTF-16.
   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVAssembly
      {
      public char * strongName;
      public char * codebase;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVAssemblyList
      {
      public int NumItems;
      public LVAssembly * Items;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVAssemblyInfoForDisplay
      {
      public char * Name;
      public char * Culture;
      public char * PublicKeyToken;
      public char * Version;
      public char * RuntimeVersion;
      public char * CodeBase;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVAssemblyInfoForDisplayList
      {
      public int NumItems;
      public LVAssemblyInfoForDisplay * Items;
      }

   // An assembly and, after DNListClassesInAssembly, its namespaces.
   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVAssemblyInfo
      {
      public char * strongName;
      public char * codebase;
      public int NumNamespaces;
      public LVNamespaceInfo * Namespaces;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVNamespaceInfo
      {
      public char * Name;
      public int NumClasses;
      public char ** ClassNames;
      /// <summary>
      /// ClassNames and ClassFlags are parallel arrays of NumClasses entries each. A flag entry
      /// holds eClassFlags bits.
      /// </summary>
      public int * ClassFlags;
      }

   #endregion

   #region Classes and members

   // What kind of type a class is (LVClassInfo.Flags, LVNamespaceInfo.ClassFlags).
   [Flags]
   public enum eClassFlags
      {
      /// <summary>
      /// Modifier bits combine with a kind bit, so an abstract nested class is 0x1 | 0x20 | 0x40 =
      /// 0x61.
      /// </summary>
      kClass = 0x1,
      kInterface = 0x2,
      kValueType = 0x4,
      kEnum = 0x8,
      kDelegate = 0x10,
      kAbstract = 0x20,
      kNested = 0x40
      }

   // What a property list entry is (LVPropInfo.Flags).
   [Flags]
   public enum ePropFlags
      {
      /// <summary>
      /// 0x4 is not assigned. A readable, writable static property is 0x1 | 0x2 | 0x8 = 0x0B.
      /// </summary>
      kReadable = 0x1,
      kWritable = 0x2,
      kStatic = 0x8,
      kField = 0x10
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVClassInfo
      {
      public char * Name;
      public char * BaseName;
      public int Flags;
      }

   // How a .NET type crosses to LabVIEW.
   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVTypeInfo
      {
      public char * TypeName;        // full name, nested types as Outer+Inner
      /// <summary>
      /// IntPtr and char* have the same size, so either spelling keeps the layout.
      /// </summary>
      public IntPtr AssemblyName;    // char*: the assembly's full name
      public char * SupportData;     // the assembly's path, null for the GAC
      public IntPtr FieldInfo;       // char*: an array's element type name
      public IntPtr ValueA;
      public IntPtr ValueB;
      public IntPtr EnumInfo;        // LVEnumInfo* for an enum
      public int LVType;             // LVTypeCode of its values
      public int ArrayRank;
      public int ElementLVType;      // LVTypeCode of an array's elements
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVEnumInfo
      {
      /// <summary>
      /// Names and Values are parallel arrays of NumItems entries each. long holds any signed
      /// underlying type.
      /// </summary>
      public int NumItems;
      public char ** Names;
      public long * Values;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVParamInfo
      {
      public char * Name;
      public int Flags;
      public LVTypeInfo Type;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVMethInfo
      {
      public char * Name;
      public int Flags;
      public LVTypeInfo ReturnType;
      public int NumParams;
      /// <summary>
      /// An array of NumParams pointers, one per parameter.
      /// </summary>
      public LVParamInfo ** Params;
      }

   // pMList: an array of LVMethInfo*.
   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVMethList
      {
      public int nItems;
      /// <summary>
      /// Holds nItems entries.
      /// </summary>
      public void * pMList;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVPropInfo
      {
      public char * Name;
      public int Flags;
      public LVTypeInfo Type;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVPropList
      {
      public int nItems;
      public LVPropInfo * Items;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVEventInfo
      {
      public char * Name;
      public LVTypeInfo HandlerType;
      public int NumParams;
      public LVParamInfo ** Params;
      }

   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LVEventList
      {
      public int nItems;
      public LVEventInfo * Items;
      }

   #endregion

   #region LabVIEW data

   // A LabVIEW string: int32 count, then the bytes. Handles are LStr**.
   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct LStr
      {
      /// <summary>
      /// str[1] declares only the first byte, and the text runs cnt bytes on. sizeof(LStr) is 8,
      /// while "abc" needs 4 + 3 = 7 bytes, so size allocations from cnt.
      /// </summary>
      public int cnt;
      public fixed byte str[1];
      }

   // The same layout, read as a counted run of bytes.
   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct SubStringRec
      {
      public int Count;
      public fixed byte Data[1];
      }

   // LabVIEW's path: opaque, only the host's manager functions read it.
   public struct PathRef
      {
      }

   /// <summary>
   /// Empty, so only pointers to it carry meaning.
   /// </summary>
   public struct HICON__
      {
      }

   // A COM IUnknown, opaque.
   public struct IUnknown
      {
      }

   // LabVIEW type codes, as in LabVIEW's type descriptors.
   public enum LVTypeCode
      {
      /// <summary>
      /// These values must equal the codes LabVIEW writes into its descriptors. Array (0x40) is
      /// further described by NumDims and Element.
      /// </summary>
      I8 = 0x01,
      I16 = 0x02,
      I32 = 0x03,
      I64 = 0x04,
      U8 = 0x05,
      U16 = 0x06,
      U32 = 0x07,
      U64 = 0x08,
      SGL = 0x09,
      DBL = 0x0A,
      Boolean = 0x21,
      String = 0x30,
      Path = 0x32,
      Array = 0x40,
      DotNetRefnum = 0x70
      }

   // One LabVIEW data type, handed in beside the data. The data it describes:
   // numerics and Booleans in place; a string, a path or an array as a handle
   // (the data pointer points at the LStr**, PathRef*, or array handle);
   // an array handle holds one int32 size per dimension, then the elements;
   // a .NET refnum is an int32 ObjectId.
   [StructLayout(LayoutKind.Sequential)]
   unsafe public struct IlvTypeDescriptor
      {
      public LVTypeCode Code;
      /// <summary>
      /// For a 2-D I32 array of 3 x 4, the handle holds two int32 sizes (8 bytes), then 12 elements
      /// (48 bytes), 56 bytes in all.
      /// </summary>
      public int NumDims;
      public IlvTypeDescriptor * Element;
      }

   #endregion
}
