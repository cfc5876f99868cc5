/*
 * Converts values between native LabVIEW data and .NET values. An LVConvert instance stores an
 * app-domain number, a flag for whether LabVIEW frees cookies (true by default), and a cookie
 * list. Its conversion entry points return an empty result on null native data and otherwise call
 * ConvertToObject or ConvertToLVType. Static helpers convert scalars one to one, build strings
 * from native substring and path records, and step through N-dimensional indices.
 * CopyToPrimativeArray and CopyFromPrimativeArray move primitive arrays in bulk with Marshal.Copy.
 */
using System;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{

/// <summary>
/// Bounds of one array dimension. IncIndices treats the valid indices of a dimension as lBound
/// through lBound + numElems - 1.
/// </summary>
internal class ArrayBounds
{
   public ArrayBounds() 
   {
   }

   public Int32 lBound;
   public Int32 uBound;
   public Int32 numElems;
};

partial class LVConvert
{
   #region private variables

   private int m_appDomain;
       
   /// <summary>
   /// Starts as true in the constructor and can be changed through LVFreesCookies.
   /// </summary>
   private bool m_lvFreesCookies;
      /// <summary>
      /// Created empty in the constructor.
      /// </summary>
      private System.Collections.ArrayList m_cookieList;

   #endregion

   public LVConvert(int appDomain)
   {
      m_appDomain = appDomain;
      m_lvFreesCookies = true;
      m_cookieList = new System.Collections.ArrayList();
   }

   public bool LVFreesCookies
   {
      [return: MarshalAs (UnmanagedType.U1)]
      get { return m_lvFreesCookies; }
      [param: MarshalAs (UnmanagedType.U1)]
      set { m_lvFreesCookies = value; }
   }

   /// <summary>
   /// A null data pointer gives ObjectId.Zero without calling ConvertToObject. Any other pointer
   /// gives a new ObjectId wrapping the converted object, even if that object is null.
   /// </summary>
   public unsafe ObjectId ConvertToDNType(void* pLvData, IlvTypeDescriptor* td, Type type)
   {
      if (pLvData == null) {
	 return ObjectId.Zero;
      }

      object cObj = ConvertToObject(pLvData, td, type); 
      ObjectId id = new ObjectId(cObj);
      

      return id;
   }

   /// <summary>
   /// Does nothing when either the object or the destination pointer is null, so no conversion is
   /// attempted.
   /// </summary>
   public unsafe void ConvertToLVTypeNew(object obj, void* pLvData, IlvTypeDescriptor* td)
   {
      if (pLvData != null && obj != null) {
	 ConvertToLVType(obj, pLvData, td);
      }
   }

   /// <summary>
   /// Like ConvertToDNType, but returns the converted object directly, and null for a null data
   /// pointer.
   /// </summary>
   public unsafe object ConvertToDNTypeNew(void* pLvData, IlvTypeDescriptor* td, Type type)
   {
      if (pLvData == null) {
	 return null;
      }

      return ConvertToObject(pLvData, td, type); 
   }


   ////////////////////////////////////////////////////
   //   -Static Functions and utilities
   ////////////////////////////////////////////////////

   // Determines if conversion between the passed .net type and the corresponding
   // LV type will force a copy of the data.

   [return: MarshalAs (UnmanagedType.U1)] 
      public static bool CreatesCopy(System.Type type)
   {
      // Null is rejected with ArgumentNullException instead of falling through to return false.
      if (type == null)
      {
         throw new System.ArgumentNullException("type");
      }

      // Primitives, decimal, DateTime, string, arrays and enums answer true. Any other type, such
      // as a class or another struct, answers false.
      if (type.IsPrimitive)
         return true;
      if (type.Equals(typeof(Decimal)))
         return true;
      if (type.Equals(typeof(DateTime)))
         return true;
      if (type.Equals(typeof(string)))
         return true;
      if (type.IsArray)
         return true;
      if (type.IsEnum) // enums are boxed
         return true;

      return false;
   }

   /////////////////////////////////////////////////////
   //
   // Methods used for conversion from native data types to
   // .NET data types.
   
   public static uint FromUL(uint data)
   {
      return data;
   }

   public static int FromIL(int data)
   {
      return data;
   }

   public static byte FromUB(byte data)
   {
      return data;
   }

   /// <summary>
   /// The 16-bit value is cast directly to a UTF-16 code unit. No surrogate pairs are checked.
   /// </summary>
   [return: MarshalAs (UnmanagedType.U2)]
      public static char FromChar(UInt16 data)
   {
      return (char) data;
   }

   public static sbyte FromIB(sbyte data)
   {
      return data;
   }

   public static ushort FromUW(UInt16 data)
   {
      return data;
   }

   public static Int16 FromIW(Int16 data)
   {
      return data;
   }

   public static ulong FromU64(ulong data)
   {
      return data;
   }

   public static long FromI64(long data)
   {
      return data;
   }

   public static float FromFS(float data)
   {
      return data;
   }

   public static double FromFD(double data)
   {
      return data;
   }

   /// <summary>
   /// Convert from native double to a decimal
   /// </summary>
   /// <param name="data">the double value</param>
   public static decimal FromFDDec(double data)
   {   
      // The decimal(double) constructor rounds to 15 significant digits. It throws
      // OverflowException for NaN, infinity or values outside the decimal range.
      return new decimal(data);
   }

   //converts a native bool code to a CLR bool
   [return: MarshalAs (UnmanagedType.U1)]
      public static bool FromBoolCode(byte data)
   {
      // Only the byte 1 maps to true. Every other value, such as 2 or 255, maps to false.
      return data == 1;
   }

   // convert from a native string code to a CLR string object
   public static unsafe string FromSubStringCode(SubStringRec* data)
   {

      // The string is NOT null terminated!
      return new string((sbyte*) data->Data, 0, data->Count);
   }

   // convert from a native path code to a CLR string object
   public static unsafe string FromPathCode(PathRef* data)
   {
      // Holds the handle returned by PathToCString so the finally block can dispose it.
      byte** cString;
      string str = null;
      cString = null;

      try
      {
         // A null pointer, or a record that FIsAPath reports as not a path, yields an empty string
         // rather than null.
         if (data != null && Module1.FIsAPath(data) != 0)
         {
            cString = Module1.PathToCString(data);
            // The text is read as a null-terminated ANSI string from the first pointer in the
            // handle.
            str = (new string((sbyte*) *cString));
         }
         else
         {
            str = "";
         }
      }
      finally
      {
         // Disposing here frees the handle even when building the string throws.
         if (cString != null)
         {
            Module1.DSDisposeHandle((void*) cString);
         }
      }

      return str;
   }

   /////////////////////////////////////////////////////////////
   //
   // Methods used for N-dimensional array conversion
   //
   /////////////////////////////////////////////////////////////

   private static void IncIndices(int[] indices, int numDims, 
      int curDim, ArrayBounds[] boundsArray, [MarshalAs (UnmanagedType.U1)] bool fromLeftMost)
   {
      ArrayBounds bounds;

      bounds = boundsArray[curDim];

      // Acts like an odometer. When the current dimension is at its last index, it is reset to
      // lBound and the carry moves to the next dimension. With fromLeftMost it moves right,
      // otherwise left. For example, take bounds {0,3} for both dimensions, fromLeftMost true,
      // curDim 0 and indices [2,1]. The first dimension resets to 0 and the carry goes to
      // dimension 1, giving [0,2].
      if (indices[curDim] - bounds.lBound >= 
         bounds.numElems - 1)
      {
         while (true)
         {            
            // Stops when the carry reaches the last dimension to advance. The earlier dimensions
            // are already reset, but that last one is left as is. For example, [2,2] becomes [0,2]
            // and returns without incrementing.
            if (fromLeftMost && curDim == numDims - 1 ||
               !fromLeftMost && curDim == 0)
            {
               // all done
               return;
            }

            indices[curDim] = bounds.lBound;

            curDim += fromLeftMost ? 1 : -1;

            bounds = boundsArray[curDim];

            if (indices[curDim] - bounds.lBound < 
               bounds.numElems - 1)
            {
               break;
            }
         }
      }

      // Increments whichever dimension the carry stopped at. If there was no carry, that is the
      // original curDim.
      ++indices[curDim];
   }

   // Copies from native to an array.  Makes a CLR array of the
   // passed element type, and fills it with the data from 
   // nativeArray. Gets the size of the array dimensions etc from
   // the data in the native array pointer.
   private static unsafe Array CopyToPrimativeArray(byte* arrP,
													Type elementType,
													ArrayBounds[] arrayBounds)
   {
      // Only arrayBounds[0].numElems sets the length, so the result is a one-dimensional array of
      // that many elements read contiguously from arrP. An element type not listed below returns
      // null.
      Array array= null;

      if (elementType.Equals(typeof(Int32)))
      {
         int[] a;
         a = new int[arrayBounds[0].numElems];

         if (a != null)
         {
            System.IntPtr source = new System.IntPtr((void*) arrP);
            System.Runtime.InteropServices.Marshal.Copy(source, a, 0, a.Length);
         }

         array = a;
      }
      else if (elementType.Equals(typeof(UInt32)))
      {
         UInt32[] a;
         a = new UInt32[arrayBounds[0].numElems];

         if (a != null)
         {
            System.IntPtr source = new System.IntPtr((void*) arrP);
            // Marshal.Copy has no unsigned overloads. Casting through object reinterprets the
            // UInt32[] as int[] of the same size, so the bits are copied unchanged.
            System.Runtime.InteropServices.Marshal.Copy(source, (int[]) (object) a, 0, a.Length);
         }

         array = a;
      }
      else if (elementType.Equals(typeof(double)))
      {
         double[] a;
         a = new double[arrayBounds[0].numElems];

         if (a != null)
         {
            System.IntPtr source = new System.IntPtr((void*) arrP);
            System.Runtime.InteropServices.Marshal.Copy(source, a, 0, a.Length);
         }

         array = a;
      }
      else if (elementType.Equals(typeof(float)))
      {
         float[] a;
         a = new float[arrayBounds[0].numElems];
         
         if (a != null)
         {
            System.IntPtr source = new System.IntPtr((void*) arrP);
            System.Runtime.InteropServices.Marshal.Copy(source, a, 0, a.Length);
         }

         array = a;
      }
      else if (elementType.Equals(typeof(Int16)))
      {
         Int16[] a;
         a = new Int16[arrayBounds[0].numElems];

         if (a != null)
         {
            
         System.IntPtr source = new System.IntPtr((void*) arrP);
         System.Runtime.InteropServices.Marshal.Copy(source, a, 0, a.Length);
         }
         array = a;
      }
      else if (elementType.Equals(typeof(UInt16)))
      {
         UInt16[] a;
         a = new UInt16[arrayBounds[0].numElems];

         if (a != null)
         {
            System.IntPtr source = new System.IntPtr((void*)arrP);
            // The same signed reinterpretation as for UInt32, here through short[].
            System.Runtime.InteropServices.Marshal.Copy(source, (short[]) (object) a, 0, a.Length);
         }
         array = a;
      }
      else if (elementType.Equals(typeof(Int64)))
      {
         Int64[] a;
         a = new Int64[arrayBounds[0].numElems];

         if (a != null)
         {
            System.IntPtr source = new System.IntPtr((void*) arrP);
            System.Runtime.InteropServices.Marshal.Copy(source, a, 0, a.Length);
         }
         array = a;
      }
      else if (elementType.Equals(typeof(UInt64)))
      {
         UInt64[] a;
         a = new UInt64[arrayBounds[0].numElems];

         if (a != null)
         {
            System.IntPtr source = new System.IntPtr((void*) arrP);
            // The same signed reinterpretation as for UInt32, here through long[].
            System.Runtime.InteropServices.Marshal.Copy(source, (long[]) (object) a, 0, a.Length);
         }
         array = a;
      }
      else if (elementType.Equals(typeof(char)))
      {
         char[] a;
         a = new char[arrayBounds[0].numElems];

         if (a != null)
         {
            System.IntPtr source = new System.IntPtr((void*) arrP);
            System.Runtime.InteropServices.Marshal.Copy(source, a, 0, a.Length);
         }
         array = a;
      }
      else if (elementType.Equals(typeof(byte)))
      {
         byte[] a;
         a = new byte[arrayBounds[0].numElems];

         if (a != null)
         {
            
         System.IntPtr source = new System.IntPtr((void*) arrP);
         System.Runtime.InteropServices.Marshal.Copy(source, a, 0, a.Length);
         }
         array = a;
      }
      else if (elementType.Equals(typeof(sbyte)))
      {
         sbyte[] a;
         a = new sbyte[arrayBounds[0].numElems];

         if (a != null)
         {
            System.IntPtr source = new System.IntPtr((void*) arrP);
            // The same reinterpretation as for UInt32, here viewing sbyte[] as byte[].
            System.Runtime.InteropServices.Marshal.Copy(source, (byte[]) (object) a, 0, a.Length);
         }

         array = a;
      }

      return array;
   }

   // Copies from .NET array to a native data array
   [return: MarshalAs (UnmanagedType.U1)] 
	private static unsafe bool CopyFromPrimativeArray(System.Array pArray,
                                                      byte* arrP)
   {
      // The element type comes from element 0 at run time. The array therefore needs at least one
      // non-null element at index 0, or GetValue or GetType throws.
      System.Type elementType = pArray.GetValue(0).GetType();
      // Stays false when the element type is not primitive or has no branch below, such as bool or
      // IntPtr. It also stays false when the array's declared type differs from its first
      // element's type, for example an object[] holding ints, because the cast with as then gives
      // null.
      bool rv = false;
      
      if (elementType.IsPrimitive)
      {
         if (elementType.Equals(typeof(Int32)))
         {
            Int32[] a;
            a = pArray as Int32[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               // Writes a.Length elements to arrP, so the native buffer must already hold that
               // many.
               System.Runtime.InteropServices.Marshal.Copy(a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(UInt32)))
         {
            UInt32[] a;
            a = pArray as UInt32[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               // Marshal.Copy has no unsigned overloads, so the UInt32[] is viewed through object
               // as int[] and its bits are written unchanged.
               System.Runtime.InteropServices.Marshal.Copy((int[]) (object) a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(double)))
         {
            double[] a;
            a = pArray as double[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               System.Runtime.InteropServices.Marshal.Copy(a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(float)))
         {
            float[] a;
            a = pArray as float[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               System.Runtime.InteropServices.Marshal.Copy(a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(Int16)))
         {
            Int16[] a;
            a = pArray as Int16[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               System.Runtime.InteropServices.Marshal.Copy(a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(UInt16)))
         {
            UInt16[] a;
            a = pArray as UInt16[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               // The same signed reinterpretation as for UInt32, here through short[].
               System.Runtime.InteropServices.Marshal.Copy((short[]) (object) a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(Int64)))
         {
            Int64[] a;
            a = pArray as Int64[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               System.Runtime.InteropServices.Marshal.Copy(a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(UInt64)))
         {
            UInt64[] a;
            a = pArray as UInt64[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               // The same signed reinterpretation as for UInt32, here through long[].
               System.Runtime.InteropServices.Marshal.Copy((long[]) (object) a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(char)))
         {
            char[] a;
            a = pArray as char[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               System.Runtime.InteropServices.Marshal.Copy(a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(byte)))
         {
            byte[] a;
            a = pArray as byte[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               System.Runtime.InteropServices.Marshal.Copy(a, 0, dest, a.Length);
               rv = true;
            }
         }
         else if (elementType.Equals(typeof(sbyte)))
         {
            sbyte[] a;
            a = pArray as sbyte[];

            if (a != null)
            {
               System.IntPtr dest = new System.IntPtr((void*) arrP);
               // The same reinterpretation as for UInt32, here viewing sbyte[] as byte[].
               System.Runtime.InteropServices.Marshal.Copy((byte[]) (object) a, 0, dest, a.Length);
               rv = true;
            }
         }
      }
      return rv;
   }   
} // class

}
