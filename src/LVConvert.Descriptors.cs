/*
 * Converts in both directions between .NET objects and LabVIEW data laid out as an
 * IlvTypeDescriptor describes it. ConvertToObject and ConvertToLVType switch on the descriptor's
 * code and handle numerics and Booleans in place. Arrays go to ToArray and FromArray, which walk
 * the array handle and call back into those two methods once per element. NaturalType and
 * ElementSize give the array code each element's .NET type and byte width, and SetHandleSize and
 * ToLStrHandle create or resize LabVIEW handles where they lie.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{

// Conversion between LabVIEW data, as its type descriptor lays it out, and .NET objects.
partial class LVConvert
{
   // Reads the LabVIEW data at pLvData as td describes it; gives a value of type
   // (td's own .NET type where type is null).
   public unsafe object ConvertToObject(void* pLvData, IlvTypeDescriptor* td, Type type)
   {
      if (type != null && type.IsByRef)
         type = type.GetElementType();

      object value;
      switch (td->Code)
      {
         case LVTypeCode.I8:  value = FromIB(*(sbyte*)pLvData); break;
         case LVTypeCode.I16: value = FromIW(*(Int16*)pLvData); break;
         case LVTypeCode.I32: value = FromIL(*(int*)pLvData); break;
         case LVTypeCode.I64: value = FromI64(*(long*)pLvData); break;
         case LVTypeCode.U8:  value = FromUB(*(byte*)pLvData); break;
         case LVTypeCode.U16:
            // A U16 read for a char parameter, like a DBL read for a Decimal one below, returns
            // straight from its own reader and skips the conversion after the switch.
            if (typeof(char).Equals(type))
               return FromChar(*(UInt16*)pLvData);
            value = FromUW(*(UInt16*)pLvData);
            break;
         case LVTypeCode.U32: value = FromUL(*(uint*)pLvData); break;
         case LVTypeCode.U64: value = FromU64(*(ulong*)pLvData); break;
         case LVTypeCode.SGL: value = FromFS(*(float*)pLvData); break;
         case LVTypeCode.DBL:
            if (typeof(Decimal).Equals(type))
               return FromFDDec(*(double*)pLvData);
            value = FromFD(*(double*)pLvData);
            break;
         case LVTypeCode.Boolean: value = FromBoolCode(*(byte*)pLvData); break;
         case LVTypeCode.String:
            LStr** hString = *(LStr***)pLvData;
            // A null string handle stands for an empty LabVIEW string and gives "".
            value = (hString == null) ? "" : FromSubStringCode((SubStringRec*)*hString);
            break;
         case LVTypeCode.Path: value = FromPathCode(*(PathRef**)pLvData); break;
         case LVTypeCode.Array: return ToArray(*(byte***)pLvData, td, type);
         // A refnum gives the object its ObjectId refers to, returned without any check against
         // type.
         case LVTypeCode.DotNetRefnum: return new ObjectId(*(int*)pLvData).Target;
         default: throw ConversionError(td, type);
      }

      // A value already of the requested type is returned as it is. An enum type is rebuilt from
      // the integer with Enum.ToObject. Anything else goes through Convert.ChangeType, which
      // throws for values out of the target's range or types it can't convert.
      if (type == null || type.IsInstanceOfType(value))
         return value;
      if (type.IsEnum)
         return Enum.ToObject(type, value);
      return Convert.ChangeType(value, type);
   }

   // A LabVIEW array handle: one int32 size per dimension, then the elements, row by row.
   private unsafe Array ToArray(byte** hArray, IlvTypeDescriptor* td, Type type)
   {
      IlvTypeDescriptor* elementTd = td->Element;
      // Elements take the requested array's element type when there is one; otherwise they take
      // the type the element descriptor naturally maps to.
      Type elementType = (type != null && type.IsArray) ? type.GetElementType() : NaturalType(elementTd);
      int numDims = td->NumDims;
      ArrayBounds[] bounds = NewBounds(numDims);
      int[] lengths = new int[numDims];
      int total = 1;
      for (int d = 0; d < numDims; d++)
      {
         // A null handle counts as length 0 in every dimension.
         lengths[d] = (hArray == null) ? 0 : ((int*)*hArray)[d];
         bounds[d].numElems = lengths[d];
         bounds[d].uBound = lengths[d] - 1;
         total *= lengths[d];
      }
      // An empty array keeps its shape: lengths 3 and 0 give a 3 by 0 array, and no elements are
      // read.
      if (total == 0)
         return Array.CreateInstance(elementType, lengths);

      // Elements follow the int32 lengths, so with two dimensions they start 8 bytes into the
      // handle.
      byte* pElements = *hArray + numDims * sizeof(int);
      // A one-dimensional array of the natural element type is tried first as a block copy. If
      // CopyToPrimativeArray returns null, the element loop below does the work instead.
      if (numDims == 1 && elementType.Equals(NaturalType(elementTd)))
      {
         Array primitiveArray = CopyToPrimativeArray(pElements, elementType, bounds);
         if (primitiveArray != null)
            return primitiveArray;
      }

      Array array = Array.CreateInstance(elementType, lengths);
      int[] indices = new int[numDims];
      int elementSize = ElementSize(elementTd);
      for (int i = 0; i < total; i++)
      {
         // Element i lies i times elementSize bytes in, and IncIndices keeps indices in step with
         // i. String and array elements are pointer-sized handles, which the recursive call reads.
         array.SetValue(ConvertToObject(pElements + i * elementSize, elementTd, elementType), indices);
         IncIndices(indices, numDims, numDims - 1, bounds, false);
      }
      return array;
   }

   // Writes obj into the LabVIEW data at pLvData as td describes it; strings and arrays
   // go into the handle that is there, resized.
   public unsafe void ConvertToLVType(object obj, void* pLvData, IlvTypeDescriptor* td)
   {
      switch (td->Code)
      {
         // Each Convert call throws OverflowException when the value doesn't fit, such as 300 into
         // U8, and gives 0 for a null obj.
         case LVTypeCode.I8:  *(sbyte*)pLvData = Convert.ToSByte(obj); break;
         case LVTypeCode.I16: *(Int16*)pLvData = Convert.ToInt16(obj); break;
         case LVTypeCode.I32: *(int*)pLvData = Convert.ToInt32(obj); break;
         case LVTypeCode.I64: *(long*)pLvData = Convert.ToInt64(obj); break;
         case LVTypeCode.U8:  *(byte*)pLvData = Convert.ToByte(obj); break;
         case LVTypeCode.U16: *(UInt16*)pLvData = Convert.ToUInt16(obj); break;
         case LVTypeCode.U32: *(uint*)pLvData = Convert.ToUInt32(obj); break;
         case LVTypeCode.U64: *(ulong*)pLvData = Convert.ToUInt64(obj); break;
         case LVTypeCode.SGL: *(float*)pLvData = Convert.ToSingle(obj); break;
         case LVTypeCode.DBL: *(double*)pLvData = Convert.ToDouble(obj); break;
         case LVTypeCode.Boolean: *(byte*)pLvData = Convert.ToBoolean(obj) ? (byte)1 : (byte)0; break;
         // Convert.ToString gives an empty string for null, so a null object writes a zero-length
         // LabVIEW string.
         case LVTypeCode.String: ToLStrHandle(Convert.ToString(obj), (LStr***)pLvData); break;
         case LVTypeCode.Array: FromArray((Array)obj, (byte***)pLvData, td); break;
         case LVTypeCode.DotNetRefnum: *(int*)pLvData = new ObjectId(obj).ToNative(); break;
         // Path has no case here, so writing to a path descriptor ends in this error.
         default: throw ConversionError(td, obj == null ? null : obj.GetType());
      }
   }

   private unsafe void FromArray(Array array, byte*** phArray, IlvTypeDescriptor* td)
   {
      IlvTypeDescriptor* elementTd = td->Element;
      int numDims = td->NumDims;
      int elementSize = ElementSize(elementTd);
      if (array == null)  // no array is an empty one, as no string is an empty string
         array = Array.CreateInstance(NaturalType(elementTd), new int[numDims]);

      // Element handles already there are kept for the elements that stay and freed for the others.
      bool elementHandles = elementTd->Code == LVTypeCode.String || elementTd->Code == LVTypeCode.Array;
      // The old element count is the product of the lengths in the existing handle, or 0 when
      // there is no handle. The loop stops once a length of 0 makes the product 0.
      int oldLength = (*phArray == null) ? 0 : 1;
      for (int d = 0; d < numDims && oldLength > 0; d++)
         oldLength *= ((int*)**phArray)[d];
      // Handles held in elements past the new length are disposed before the resize, because once
      // the handle shrinks it no longer holds the pointers to them.
      for (int i = array.Length; elementHandles && i < oldLength; i++)
         Module1.DSDisposeHandle(*(void**)(**phArray + numDims * sizeof(int) + i * elementSize));
      // For example, three doubles in one dimension need 4 + 3 * 8 = 28 bytes.
      SetHandleSize((void***)phArray, (uint)(numDims * sizeof(int) + array.Length * elementSize));

      int* dims = (int*)**phArray;
      ArrayBounds[] bounds = NewBounds(numDims);
      for (int d = 0; d < numDims; d++)
      {
         dims[d] = array.GetLength(d);
         bounds[d].numElems = dims[d];
         bounds[d].uBound = dims[d] - 1;
      }
      byte* pElements = (byte*)(dims + numDims);
      if (array.Length == 0)
         return;
      if (numDims == 1 && array.GetType().GetElementType().Equals(NaturalType(elementTd)) &&
          CopyFromPrimativeArray(array, pElements))
         return;

      int[] indices = new int[numDims];
      for (int i = 0; i < array.Length; i++)
      {
         byte* pElement = pElements + i * elementSize;
         // Slots below the old length reuse and resize the handle already in them. Slots at or
         // past it get null, so that SetHandleSize creates a fresh handle instead of treating
         // whatever bytes lie there as one.
         if (elementHandles && i >= oldLength)
            *(void**)pElement = null;  // a new handle for each new element
         ConvertToLVType(array.GetValue(indices), pElement, elementTd);
         IncIndices(indices, numDims, numDims - 1, bounds, false);
      }
   }

   // Converts the object that the ObjectId refers to; with freeData, frees the ObjectId.
   public unsafe void ConvertToLVType(ref ObjectId objectId, void* pLvData, IlvTypeDescriptor* td, int freeData)
   {
      ConvertToLVType(objectId.Target, pLvData, td);
      if (freeData != 0)
      {
         // After Finalize, the caller's ObjectId becomes ObjectId.Zero, so it no longer carries
         // the released id.
         objectId.Finalize();
         objectId = ObjectId.Zero;
      }
   }

   private static ArrayBounds[] NewBounds(int numDims)
   {
      // Each slot gets its own ArrayBounds before numElems and uBound are set on it.
      ArrayBounds[] bounds = new ArrayBounds[numDims];
      for (int d = 0; d < numDims; d++)
         bounds[d] = new ArrayBounds();
      return bounds;
   }

   // The .NET type that LabVIEW data of this descriptor is, by itself.
   private static unsafe Type NaturalType(IlvTypeDescriptor* td)
   {
      switch (td->Code)
      {
         case LVTypeCode.I8:  return typeof(sbyte);
         case LVTypeCode.I16: return typeof(Int16);
         case LVTypeCode.I32: return typeof(int);
         case LVTypeCode.I64: return typeof(long);
         case LVTypeCode.U8:  return typeof(byte);
         case LVTypeCode.U16: return typeof(UInt16);
         case LVTypeCode.U32: return typeof(uint);
         case LVTypeCode.U64: return typeof(ulong);
         case LVTypeCode.SGL: return typeof(float);
         case LVTypeCode.DBL: return typeof(double);
         case LVTypeCode.Boolean: return typeof(bool);
         case LVTypeCode.String:
         case LVTypeCode.Path: return typeof(string);
         case LVTypeCode.Array:
            Type elementType = NaturalType(td->Element);
            // One dimension uses MakeArrayType() for an ordinary T[], since MakeArrayType(1) would
            // give a distinct multidimensional rank-1 type.
            return (td->NumDims == 1) ? elementType.MakeArrayType() : elementType.MakeArrayType(td->NumDims);
         case LVTypeCode.DotNetRefnum: return typeof(object);
         default: throw ConversionError(td, null);
      }
   }

   // The bytes an element of this descriptor takes in a LabVIEW array.
   private static unsafe int ElementSize(IlvTypeDescriptor* td)
   {
      switch (td->Code)
      {
         case LVTypeCode.I8:
         case LVTypeCode.U8:
         case LVTypeCode.Boolean: return 1;
         case LVTypeCode.I16:
         case LVTypeCode.U16: return 2;
         case LVTypeCode.I32:
         case LVTypeCode.U32:
         case LVTypeCode.SGL:
         case LVTypeCode.DotNetRefnum: return 4;
         case LVTypeCode.I64:
         case LVTypeCode.U64:
         case LVTypeCode.DBL: return 8;
         case LVTypeCode.String:
         case LVTypeCode.Path:
         // Strings, paths and arrays are stored as handles, so each such element is one pointer: 4
         // bytes in a 32-bit process and 8 in a 64-bit one.
         case LVTypeCode.Array: return sizeof(void*);
         default: throw ConversionError(td, null);
      }
   }

   private static unsafe DNError ConversionError(IlvTypeDescriptor* td, Type type)
   {
      // The code is shown in hex, so a path descriptor reads 0x32, and a null type shows as .NET.
      return new DNError((int)eDotNetLVErrors.mgeDataConversionFailure,
         String.Format("LabVIEW data of type code 0x{0:X} can't be converted to or from {1}",
            (int)td->Code, type == null ? ".NET" : type.FullName));
   }

   // Resizes the handle at *pHandle, or makes a new one there.
   internal static unsafe void SetHandleSize(void*** pHandle, uint size)
   {
      UIntPtr newSize = new UIntPtr(size);
      bool ok;
      // When there is no handle, a new one is written back through pHandle, so the caller's data
      // now refers to it. An existing handle is resized instead, and DSSetHandleSize returns 0 on
      // success.
      if (*pHandle == null)
      {
         *pHandle = (void**)Module1.DSNewHandle(newSize);
         ok = *pHandle != null;
      }
      else
         ok = Module1.DSSetHandleSize(*pHandle, newSize) == 0;
      if (!ok)
         throw new OutOfMemoryException();
   }

   // Puts the string into the LabVIEW string handle at *pHandle.
   internal static unsafe void ToLStrHandle(string str, LStr*** pHandle)
   {
      // The text is encoded with the platform's default encoding, so cnt is a byte count, not a
      // char count. For example, "abc" takes 4 + 3 = 7 bytes with cnt 3, and no terminator is
      // written.
      byte[] bytes = System.Text.Encoding.Default.GetBytes(str);
      SetHandleSize((void***)pHandle, (uint)(sizeof(int) + bytes.Length));
      LStr* lstr = **pHandle;
      lstr->cnt = bytes.Length;
      Marshal.Copy(bytes, 0, new IntPtr(lstr->str), bytes.Length);
   }
} // class

}
