namespace NationalInstruments.LabVIEW
{
using System;
using System.Runtime.InteropServices;

   // The native functions this assembly calls: the C runtime, and LabVIEW's
   // manager functions exported by the LabVIEW runtime library.
   unsafe static class Module1
      {
      #region C runtime

      /// <summary>
      /// Memory from this malloc or calloc must be released through this free and no other
      /// allocator. Sizes are UIntPtr to match the width of size_t.
      /// </summary>
      [DllImport("MSVCRT.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void * malloc(UIntPtr size);

      [DllImport("MSVCRT.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void * calloc(UIntPtr count, UIntPtr size);

      [DllImport("MSVCRT.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void free(void * p);

      #endregion

      #region LabVIEW manager functions

      /// <summary>
      /// These are LabVIEW handles, including those PathToCString returns; they are released with
      /// DSDisposeHandle, not with free.
      /// </summary>
      [DllImport("lvrt.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern void * DSNewHandle(UIntPtr size);

      [DllImport("lvrt.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int DSSetHandleSize(void * h, UIntPtr size);

      [DllImport("lvrt.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int DSDisposeHandle(void * h);

      [DllImport("lvrt.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int FIsAPath(PathRef * path);

      // A new handle holding the path's text, zero-terminated.
      [DllImport("lvrt.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern byte ** PathToCString(PathRef * path);

      // Calls the VI registered for a .NET event: the event's arguments as an ObjectId of an
      // object[]; the VI's answer comes back as an ObjectId (0 for none).
      [DllImport("lvrt.dll", CallingConvention = CallingConvention.Cdecl)]
      public static extern int CallLVEventCallback(IntPtr viReference, IntPtr userParameter, IntPtr cookie,
         int type, int flags, int argsObjectId, int * retObjectId);

      #endregion
      }
}
