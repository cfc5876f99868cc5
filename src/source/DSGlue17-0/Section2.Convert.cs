using System;
using System.Text;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{

partial class LVConvert
{
   // Puts the string into the LabVIEW string handle at *pHandle: resizes the handle
   // that is there, or makes a new one.
   internal static unsafe void ToLStrHandle(string str, LStr*** pHandle)
   {
      byte[] bytes = Encoding.Default.GetBytes(str);
      UIntPtr size = new UIntPtr((uint)(sizeof(int) + bytes.Length));
      if (*pHandle == null)
         *pHandle = (LStr**)Module1.DSNewHandle(size);
      else if (Module1.DSSetHandleSize(*pHandle, size) != 0)
         *pHandle = null;
      if (*pHandle == null)
         throw new OutOfMemoryException();

      LStr* lstr = **pHandle;
      lstr->cnt = bytes.Length;
      Marshal.Copy(bytes, 0, new IntPtr(lstr->str), bytes.Length);
   }
} // class

}
