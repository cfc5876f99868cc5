/*
 * Converts values between LabVIEW data layouts and .NET objects through the two conversion entries
 * of Host.Setup. ToDN passes a pointer to LabVIEW data and its type descriptor, optionally with a
 * .NET type name to aim for, and reads back the object behind the returned ObjectId. ToLV goes the
 * other way and writes into the given data. Arrays are built by hand as handles that hold int32
 * dimension sizes followed by the elements. The last test checks the errors for a type code that
 * neither direction handles.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using NationalInstruments.LabVIEW;
using Xunit;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class ConvertTests
    {
        /// <summary>
        /// Target type names such as System.Decimal are resolved in this assembly.
        /// </summary>
        static readonly LVAssembly* Mscorlib = Host.Asm(typeof(object).Assembly);

        // LabVIEW data into .NET, as an ObjectId, then its object.
        static object ToDN(void* data, IlvTypeDescriptor* td, string typeName = null)
        {
            int id = 0;
            LStr** err = null;
            // A null type name lets the converter choose the .NET type from the descriptor alone.
            int rt = Host.Slot<Host.ToDNFn>(Host.Setup->DNConvertToDNType)(data, td, Mscorlib,
                typeName == null ? null : Host.Str(typeName), &id, &err);
            // On failure the error handle's text becomes the assertion message, so the reason for
            // the failed conversion shows in the test output.
            Assert.True(rt == 0, err == null ? rt.ToString() : Host.TakeString(err));
            return Host.Target(id);
        }

        // A .NET object into LabVIEW data; the ObjectId is freed.
        static void ToLV(object value, void* data, IlvTypeDescriptor* td)
        {
            int id = Host.Id(value);
            Assert.Equal(0, Host.Slot<Host.ToLVFn>(Host.Setup->DNConvertToLVType)(&id, data, td, 1, null));
            Assert.Equal(0, id);
        }

        [Fact]
        public void NumbersAndBooleansBothWays()
        {
            int i = -42;
            Assert.Equal(-42, ToDN(&i, Host.Td(LVTypeCode.I32)));
            ToLV(7, &i, Host.Td(LVTypeCode.I32));
            Assert.Equal(7, i);

            double d = 2.5;
            // 2.5 and 1.25 are both exact in binary, so plain equality holds in each direction.
            Assert.Equal(2.5m, ToDN(&d, Host.Td(LVTypeCode.DBL), "System.Decimal"));
            ToLV(1.25m, &d, Host.Td(LVTypeCode.DBL));
            Assert.Equal(1.25, d);

            byte b = 1;
            Assert.Equal(true, ToDN(&b, Host.Td(LVTypeCode.Boolean)));
            ToLV(false, &b, Host.Td(LVTypeCode.Boolean));
            Assert.Equal(0, b);

            ushort u = 65;
            // With a target name, the U16 value 65 becomes the char 'A', and below the I32 5
            // becomes DayOfWeek.Friday.
            Assert.Equal('A', ToDN(&u, Host.Td(LVTypeCode.U16), "System.Char"));
            i = 5;
            Assert.Equal(DayOfWeek.Friday, ToDN(&i, Host.Td(LVTypeCode.I32), "System.DayOfWeek"));
        }

        [Fact]
        public void StringsAndPaths()
        {
            LStr** h = Host.NewString("hi");
            Assert.Equal("hi", ToDN(&h, Host.Td(LVTypeCode.String)));
            // The new text outgrows the two-character handle, so the conversion must resize it.
            ToLV("a string longer than the handle", &h, Host.Td(LVTypeCode.String));
            Assert.Equal("a string longer than the handle", Host.TakeString(h));

            // The stand-in's path record: magic, length, text.
            byte[] text = Encoding.ASCII.GetBytes("/tmp/data/file.txt");
            // 8 header bytes are followed by the text with no terminator: 8 + 18 = 26 bytes for
            // this path.
            byte* path = (byte*)Marshal.AllocHGlobal(8 + text.Length);
            *(uint*)path = 0x48544150;
            *(int*)(path + 4) = text.Length;
            Marshal.Copy(text, 0, (IntPtr)(path + 8), text.Length);
            Assert.Equal("/tmp/data/file.txt", ToDN(&path, Host.Td(LVTypeCode.Path)));
        }

        static byte** NewArray(int[] dims, int[] data)
        {
            // 4 bytes per dimension size and per element, so {3} with {1,2,3} takes 16 bytes.
            byte** h = (byte**)Host.DSNewHandle((UIntPtr)(uint)(4 * (dims.Length + data.Length)));
            Marshal.Copy(dims, 0, (IntPtr)(*h), dims.Length);
            Marshal.Copy(data, 0, (IntPtr)(*h + 4 * dims.Length), data.Length);
            return h;
        }

        /// <summary>
        /// Reads count int32 values from the start of the handle, dimension sizes included.
        /// </summary>
        static int[] Ints(byte** h, int count)
        {
            int[] ints = new int[count];
            Marshal.Copy((IntPtr)(*h), ints, 0, count);
            return ints;
        }

        [Fact]
        public void ArraysOfOneAndTwoDimensions()
        {
            var oneD = Host.Td(LVTypeCode.Array, 1, Host.Td(LVTypeCode.I32));
            byte** h = NewArray(new[] { 3 }, new[] { 1, 2, 3 });
            Assert.Equal(new[] { 1, 2, 3 }, ToDN(&h, oneD));
            ToLV(new[] { 9, 8, 7, 6, 5 }, &h, oneD);
            // The handle now starts with the size 5, followed by the five elements: six ints in
            // all.
            Assert.Equal(new[] { 5, 9, 8, 7, 6, 5 }, Ints(h, 6));
            ToLV(null, &h, oneD);  // no array is an empty one
            // Only the size is read, since no elements follow it.
            Assert.Equal(new[] { 0 }, Ints(h, 1));

            var twoD = Host.Td(LVTypeCode.Array, 2, Host.Td(LVTypeCode.I32));
            h = NewArray(new[] { 2, 3 }, new[] { 1, 2, 3, 4, 5, 6 });
            // Dimensions 2 and 3 lay the six values out row by row.
            Assert.Equal(new[,] { { 1, 2, 3 }, { 4, 5, 6 } }, ToDN(&h, twoD));
            ToLV(new[,] { { 1, 2 }, { 3, 4 }, { 5, 6 }, { 7, 8 } }, &h, twoD);
            // A 4 by 2 array writes both sizes, 4 then 2, before its eight row-major values.
            Assert.Equal(new[] { 4, 2, 1, 2, 3, 4, 5, 6, 7, 8 }, Ints(h, 10));

            var strings = Host.Td(LVTypeCode.Array, 1, Host.Td(LVTypeCode.String));
            // A null handle is passed in, so the conversion has to allocate one before writing the
            // two strings.
            byte** hs = null;
            ToLV(new[] { "ab", "cde" }, &hs, strings);
            Assert.Equal(new[] { "ab", "cde" }, ToDN(&hs, strings));
        }

        [Fact]
        public void RefnumsCarryObjects()
        {
            var sb = new StringBuilder("x");
            int id = Host.Id(sb);
            Assert.Same(sb, ToDN(&id, Host.Td(LVTypeCode.DotNetRefnum)));

            int refnum = 0;
            ToLV(sb, &refnum, Host.Td(LVTypeCode.DotNetRefnum));
            // Converting to a refnum makes a new ObjectId rather than reusing id, yet both reach
            // the same StringBuilder.
            Assert.NotEqual(id, refnum);
            Assert.Same(sb, Host.Target(refnum));
        }

        [Fact]
        public void IUnknownRoundTrip()
        {
            var sb = new StringBuilder("x");
            IUnknown* unknown = null;
            int id = 0;
            // The object goes out as a COM IUnknown pointer and comes back as a new ObjectId for
            // the same instance.
            Assert.Equal(0, Host.Slot<Host.GetIUnknownFn>(Host.Setup->DNGetIUnknownForObject)(Host.Id(sb), &unknown, null));
            Assert.True(unknown != null);
            Assert.Equal(0, Host.Slot<Host.GetObjectFn>(Host.Setup->DNGetObjectForIUnknown)(unknown, &id, null));
            Assert.Same(sb, Host.Target(id));
        }

        [Fact]
        public void DataTheDescriptorCannotServeReturnsItsError()
        {
            int data = 0, id = 0;
            LStr** err = null;
            // 0x50 is a type code that neither conversion direction accepts here, so each call
            // below fails.
            var cluster = Host.Td((LVTypeCode)0x50);
            Assert.Equal((int)eDotNetLVErrors.mgeDataConversionFailure,
                Host.Slot<Host.ToDNFn>(Host.Setup->DNConvertToDNType)(&data, cluster, Mscorlib, null, &id, &err));
            // The error text carries the unhandled type code in hex.
            Assert.Contains("0x50", Host.TakeString(err));

            id = Host.Id(new object());
            // Cleared so the second call starts with no error handle.
            err = null;
            Assert.Equal((int)eDotNetLVErrors.mgeDataConversionFailure,
                Host.Slot<Host.ToLVFn>(Host.Setup->DNConvertToLVType)(&id, &data, cluster, 0, &err));
            // The reverse error names the .NET type of the object that could not be written.
            Assert.Contains("System.Object", Host.TakeString(err));
        }
    }
}
