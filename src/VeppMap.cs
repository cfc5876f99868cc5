/*
 * Reference-counts native handles so that each handle shares one VeppDisposer: Add creates an
 * entry with count 1, or increments the count and returns the existing disposer, and Remove
 * decrements the count and drops the entry when it reaches zero. Disposers call Remove from their
 * finalizer or from Release.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;

namespace NationalInstruments.LabVIEW
{
    public sealed class VeppDisposer
    {
        private IntPtr m_vepp;
        
        public VeppDisposer(IntPtr vepp)
        {
            m_vepp = vepp;
        }

        ~VeppDisposer()
        {
            VeppMap.Remove(m_vepp);
        }

        /// <summary>
        /// Suppresses the finalizer first, so an explicit release is not followed by a second
        /// decrement from the finalizer.
        /// </summary>
        protected void Release()
        {
            GC.SuppressFinalize(this);
            VeppMap.Remove(m_vepp);
        }
    }

    public sealed class VeppRegInfo
    {
        public int m_refCount;
        public VeppDisposer m_veppDisp;

        public VeppRegInfo(IntPtr vepp)
        {
            m_refCount = 1;
            m_veppDisp = new VeppDisposer(vepp);
        }
    }

    public sealed class VeppMap
    {
        private static Dictionary<IntPtr, VeppRegInfo> m_veppMap = new Dictionary<IntPtr, VeppRegInfo>();

        public static VeppDisposer Add(IntPtr vepp)
        {
            VeppRegInfo vepp_info = null;
            if (m_veppMap.TryGetValue(vepp, out vepp_info))
            {
                vepp_info.m_refCount++;
                return vepp_info.m_veppDisp;
            }

            vepp_info = new VeppRegInfo(vepp);
            m_veppMap[vepp] = vepp_info;
            return vepp_info.m_veppDisp;
        }

        public static void Remove(IntPtr vepp)
        {
            VeppRegInfo vepp_info = null;
            int cur_count;
            if (m_veppMap.TryGetValue(vepp, out vepp_info))
            {
                // Unknown handles are ignored; for a handle added twice, the first Remove leaves a
                // count of 1 and the entry stays.
                cur_count = --vepp_info.m_refCount;
                if (cur_count == 0)
                {
                    m_veppMap.Remove(vepp);
                }
            }
        }
    }
}
#pragma warning restore 1591
