/*
 * Value type holding the five values that identify an event registration; CallbackHandler bakes
 * them into generated code and rebuilds an instance through the constructor's three-IntPtr,
 * two-int order.
 */
#pragma warning disable 1591

using System;
using System.Reflection.Emit;

namespace NationalInstruments.LabVIEW
{
    public struct CallbackInfo
    {
        public IntPtr ViReference;
        public IntPtr UserParameter;
        public int Type;
        public IntPtr Cookie;
        public int Flags;

        public CallbackInfo(
            IntPtr viref,	
            IntPtr userParam,	
            IntPtr cookie,	
            int type,	
            int flags	
            )
        {
            ViReference = viref;
            UserParameter = userParam;
            Type = type;
            Cookie = cookie;
            Flags = flags;
        }
    }
}
