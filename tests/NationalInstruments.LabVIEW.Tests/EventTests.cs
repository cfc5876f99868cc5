/*
 * Checks that an event on a managed object, registered through the DNRegisterEvent slot, calls a
 * native function pointer and stops calling it once unregistered. The callback receives the
 * event's arguments as an object id, records a copy of them in `last`, and returns `answer` as its
 * status. For a two-argument call whose first argument is a string, it also writes a new string
 * back into the argument array and sets the return id to 42. Alarm supplies a plain EventHandler
 * event and a delegate event with a ref argument.
 */
using System;
using System.Runtime.InteropServices;
using NationalInstruments.LabVIEW;
using Xunit;

namespace NationalInstruments.LabVIEW.Tests
{
    public class Alarm
    {
        public event EventHandler Rang;
        public delegate int Question(ref string text, double when);
        public event Question Asked;
        /// <summary>
        /// Rang is raised only when a handler is attached, so after unregistering Ring has no
        /// effect and `last` stays null.
        /// </summary>
        public void Ring() { if (Rang != null) Rang(this, EventArgs.Empty); }
        /// <summary>
        /// The fixed 1.5 for `when` is what the second test finds as the second recorded argument.
        /// </summary>
        public int Ask(ref string text) { return Asked(ref text, 1.5); }
    }

    public unsafe class EventTests
    {
        // The callback VI, as the lvrt stand-in calls it.
        delegate int EventVI(IntPtr userParam, IntPtr cookie, int type, int flags, int argsId, int* retId);

        /// <summary>
        /// Holds one callback's parameters; Args is cloned before the callback rewrites args[0], so
        /// it keeps the values as they arrived.
        /// </summary>
        class Call { public IntPtr UserParam, Cookie; public int Type, Flags; public object[] Args; }

        Call last;
        int answer = 0;
        /// <summary>
        /// The delegate is kept in a field so it stays reachable while native code holds viPointer;
        /// if it were collected, the pointer would have nothing to call.
        /// </summary>
        readonly EventVI vi;
        readonly IntPtr viPointer;

        public EventTests()
        {
            vi = (userParam, cookie, type, flags, argsId, retId) =>
            {
                var args = (object[])Host.Target(argsId);
                last = new Call { UserParam = userParam, Cookie = cookie, Type = type, Flags = flags, Args = (object[])args.Clone() };
                // Only the Asked event matches, with args (text, 1.5); Rang passes (sender,
                // EventArgs). The rewritten args[0] is what the test expects back in the ref
                // parameter, and the id of 42 becomes Ask's return value.
                if (args.Length == 2 && args[0] is string)
                {
                    args[0] = "answered " + args[0];
                    *retId = Host.Id(42);
                }
                return answer;
            };
            viPointer = Marshal.GetFunctionPointerForDelegate(vi);
        }

        /// <summary>
        /// Registers or unregisters `eventName` on Alarm for object id `alarm`, with type 7, flags
        /// 3, cookie 0x1234 and userParam 0x77, which the first test checks come back unchanged. It
        /// returns the status and sets `error` from the error handle, or to null when none is set.
        /// </summary>
        int Register(bool register, int alarm, string eventName, out string error)
        {
            LStr** err = null;
            int rt = Host.Slot<Host.RegisterEventFn>(Host.Setup->DNRegisterEvent)(register ? 1 : 0, Host.Asm(typeof(Alarm).Assembly),
                Host.Str(typeof(Alarm).FullName), alarm, 7, 3, Host.Str(eventName), (void*)viPointer, (void*)0x1234, (void*)0x77, &err);
            error = err == null ? null : Host.TakeString(err);
            return rt;
        }

        [Fact]
        public void FiredEventCallsBackUntilUnregistered()
        {
            var alarm = new Alarm();
            int id = Host.Id(alarm);
            string error;
            Assert.Equal(0, Register(true, id, "Rang", out error));
            alarm.Ring();
            Assert.Equal((IntPtr)0x1234, last.Cookie);
            Assert.Equal((IntPtr)0x77, last.UserParam);
            Assert.Equal(7, last.Type);
            Assert.Equal(3, last.Flags);
            Assert.Same(alarm, last.Args[0]);
            Assert.Same(EventArgs.Empty, last.Args[1]);

            answer = 5;
            // A nonzero callback status surfaces in the raising code as a DNError carrying that
            // code: answer 5 gives ErrorCode 5.
            Assert.Equal(5, Assert.Throws<DNError>(() => alarm.Ring()).ErrorCode);

            Assert.Equal(0, Register(false, id, "Rang", out error));
            // `last` is cleared, so a null afterwards proves no callback ran.
            last = null;
            alarm.Ring();
            Assert.Null(last);
        }

        [Fact]
        public void ByRefArgumentAndReturnValueComeFromTheCallback()
        {
            var alarm = new Alarm();
            string error;
            Assert.Equal(0, Register(true, Host.Id(alarm), "Asked", out error));
            string text = "why";
            Assert.Equal(42, alarm.Ask(ref text));
            Assert.Equal("answered why", text);
            Assert.Equal(1.5, last.Args[1]);
        }

        [Fact]
        public void RegisteringAMissingEventReturnsItsError()
        {
            string error;
            // Alarm has no Snoozed event; the status is 1325 and the error text includes that
            // number.
            Assert.Equal(1325, Register(true, Host.Id(new Alarm()), "Snoozed", out error));
            Assert.Contains("1325", error);
        }
    }
}
