/*
 * Maps .NET types onto LabVIEW type codes and fills the unmanaged LVTypeInfo and LVEnumInfo
 * records that describe a type to LabVIEW. FillTypeInfo calls GetLVTypeCode for the type and for
 * an array's element type, and NewLVEnumInfo for an enum. When a step fails, each builder frees
 * what it has already allocated and rethrows, so the caller gets either a complete record or an
 * exception.
 */
namespace NationalInstruments.LabVIEW
{
	using System;

	public sealed partial class DNObjUtils
	{
		/// <summary>
		/// The LabVIEW type code that a value of the type crosses to LabVIEW as
		/// (0 for void; a .NET refnum for anything without a LabVIEW counterpart)
		/// </summary>
		static public LVTypeCode GetLVTypeCode (Type type)
		{
			// A ref or out parameter is described by its element type, so int& gives I32.
			if (type.IsByRef)
				type = type.GetElementType ();
			if (type == typeof(void))
				return 0;
			if (type.IsArray)
				return LVTypeCode.Array;
			// An enum crosses as its underlying integer, so an enum based on byte gives U8.
			if (type.IsEnum)
				type = Enum.GetUnderlyingType (type);

			switch (Type.GetTypeCode (type))
			{
				case TypeCode.SByte:   return LVTypeCode.I8;
				case TypeCode.Int16:   return LVTypeCode.I16;
				case TypeCode.Int32:   return LVTypeCode.I32;
				case TypeCode.Int64:   return LVTypeCode.I64;
				case TypeCode.Byte:    return LVTypeCode.U8;
				case TypeCode.UInt16:  return LVTypeCode.U16;
				case TypeCode.Char:    return LVTypeCode.U16;
				case TypeCode.UInt32:  return LVTypeCode.U32;
				case TypeCode.UInt64:  return LVTypeCode.U64;
				case TypeCode.Single:  return LVTypeCode.SGL;
				case TypeCode.Double:  return LVTypeCode.DBL;
				case TypeCode.Decimal: return LVTypeCode.DBL;
				case TypeCode.Boolean: return LVTypeCode.Boolean;
				case TypeCode.String:  return LVTypeCode.String;
				default:               return LVTypeCode.DotNetRefnum;
			}
		}

		/// <summary>
		/// Describes the type to LabVIEW; FreeTypeInfo frees what it fills
		/// </summary>
		static public unsafe void FillTypeInfo (Type type, LVTypeInfo* pTypeInfo)
		{
			*pTypeInfo = default(LVTypeInfo);
			if (type.IsByRef)
				type = type.GetElementType ();
			// The record was zeroed first, so any fields not yet reached when an exception is
			// thrown are still null when FreeTypeInfo runs in the catch.
			try
			{
				pTypeInfo->TypeName = ToUnicodeString (DNReflect.GetTypeName (type));
				pTypeInfo->AssemblyName = new IntPtr (ToUnicodeString (type.Assembly.FullName));
				pTypeInfo->SupportData = ToUnicodeString (GetAssemblyPath (type.Assembly));
				pTypeInfo->LVType = (int) GetLVTypeCode (type);
				if (type.IsArray)
				{
					Type elementType = type.GetElementType ();
					pTypeInfo->ArrayRank = type.GetArrayRank ();
					pTypeInfo->ElementLVType = (int) GetLVTypeCode (elementType);
					// For a jagged array the element is itself an array, so ElementLVType is Array
					// and FieldInfo names the inner array type.
					pTypeInfo->FieldInfo = new IntPtr (ToUnicodeString (DNReflect.GetTypeName (elementType)));
				}
				if (type.IsEnum)
					pTypeInfo->EnumInfo = new IntPtr (NewLVEnumInfo (type));
			}
			catch (Exception)
			{
				FreeTypeInfo (pTypeInfo);
				throw;
			}
		}

		// The enum's names and values.
		static unsafe LVEnumInfo* NewLVEnumInfo (Type type)
		{
			// GetNames and GetValues list their entries in the same order, so index i pairs each
			// name with its value.
			string[] names = Enum.GetNames (type);
			Array values = Enum.GetValues (type);
			LVEnumInfo* pEnumInfo = (LVEnumInfo*) Calloc ((uint) sizeof(LVEnumInfo));
			try
			{
				pEnumInfo->Names = (char**) Calloc ((uint) (names.Length * sizeof(char*)));
				pEnumInfo->Values = (long*) Calloc ((uint) (names.Length * sizeof(long)));
				for (int i = 0; i < names.Length; i++)
				{
					pEnumInfo->Names[i] = ToUnicodeString (names[i]);
					pEnumInfo->Values[i] = Convert.ToInt64 (values.GetValue (i));
					// NumItems grows with each filled entry, so if a later entry throws,
					// FreeLVEnumInfo in the catch frees only the strings made so far.
					// Convert.ToInt64 throws OverflowException for a UInt64-based value above
					// long.MaxValue.
					pEnumInfo->NumItems = i + 1;
				}
			}
			catch (Exception)
			{
				FreeLVEnumInfo (pEnumInfo);
				throw;
			}
			return pEnumInfo;
		}

		static public unsafe void FreeLVEnumInfo (LVEnumInfo* pEnumInfo)
		{
			for (int i = 0; i < pEnumInfo->NumItems; i++)
				FreeUnicodeString (pEnumInfo->Names[i]);
			Free (pEnumInfo->Names);
			Free (pEnumInfo->Values);
			Free (pEnumInfo);
		}
	}
}
