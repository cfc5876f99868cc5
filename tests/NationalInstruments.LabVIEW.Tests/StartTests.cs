/*
 * Covers the server's startup state and a few standalone services, using the shared Host.Setup.
 * The tests check that every service slot is filled and that a second start is refused. They also
 * cover version reporting, down-cast checks and the release of an object id.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Xunit;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class StartTests
    {
        [Fact]
        public void InitializeFillsEverySlotAndRefusesASecondStart()
        {
            LVAppDomainSetup* setup = Host.Setup;
            // Each public IntPtr field whose name starts with DN must be set; GetValue boxes a
            // copy of the struct.
            foreach (var field in typeof(LVAppDomainSetup).GetFields())
                if (field.FieldType == typeof(IntPtr) && field.Name.StartsWith("DN"))
                    Assert.NotEqual(IntPtr.Zero, (IntPtr)field.GetValue(*setup));

            // Even a new server instance refuses to start again once Setup is in use.
            var e = Assert.Throws<DNError>(() => new CrossDomainServer().Initialize(2, (IntPtr)setup));
            Assert.Contains("reinitialize", e.Message);
        }

        [Fact]
        public void CLRVersionIsTheRunningOne()
        {
            char* version = null;
            Assert.Equal(0, Host.Slot<Host.CLRVersionFn>(Host.Setup->DNGetCLRVersion)(&version));
            Assert.Equal(Environment.Version.ToString(), new string(version));
            // The free call also resets the caller's pointer to null.
            Assert.Equal(0, Host.Slot<Host.CLRVersionFn>(Host.Setup->DNFreeCLRVersion)(&version));
            Assert.True(version == null);
        }

        [Fact]
        public void DownCastCheck()
        {
            var isDownCastOK = Host.Slot<Host.IsDownCastOKFn>(Host.Setup->DNIsDownCastOK);
            LVAssembly* mscorlib = Host.Asm(typeof(object).Assembly);
            int id = Host.Id(new ArgumentNullException());
            int ok = -1;
            // ArgumentNullException derives from ArgumentException but not from IOException, so ok
            // is 1 and then 0.
            Assert.Equal(0, isDownCastOK(id, mscorlib, Host.Str("System.ArgumentException"), &ok, null));
            Assert.Equal(1, ok);
            Assert.Equal(0, isDownCastOK(id, mscorlib, Host.Str("System.IO.IOException"), &ok, null));
            Assert.Equal(0, ok);

            LStr** err = null;
            // An assembly that cannot be loaded returns mgeCouldNotLoadAssembly, and the error
            // names the codebase that was tried.
            int rt = isDownCastOK(id, Host.Asm("No.Such.Assembly", "/nonexistent/No.Such.Assembly.dll"),
                Host.Str("No.Such.Type"), &ok, &err);
            Assert.Equal((int)eDotNetLVErrors.mgeCouldNotLoadAssembly, rt);
            Assert.Contains("/nonexistent/No.Such.Assembly.dll", Host.TakeString(err));
        }

        [Fact]
        public void CloseInstanceFreesTheHandle()
        {
            // Made on a thread of its own, so that no stale stack slot keeps the object alive.
            WeakReference weak = null;
            int id = 0;
            var thread = new System.Threading.Thread(() => id = MakeInstance(out weak));
            thread.Start();
            thread.Join();
            // After the close, nothing but the weak reference refers to the array, so a full
            // collection must free it.
            Assert.Equal(0, Host.Slot<Host.CloseInstanceFn>(Host.Setup->DNCloseObject)(id, 0));
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(weak.IsAlive);
        }

        /// <summary>
        /// NoInlining keeps `o` in MakeInstance's own frame on the worker thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int MakeInstance(out WeakReference weak)
        {
            object o = new byte[1000];
            weak = new WeakReference(o);
            return Host.Id(o);
        }
    }
}
