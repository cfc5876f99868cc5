/*
 * Maps arbitrary keys to ISynchronizeInvoke objects through weak GC handles, so an entry does not
 * keep its control alive. Every method takes the same private lock. AddControl frees any earlier
 * handle for the key, LookupControl returns null once the target is collected, and RemoveControl
 * frees the handle and drops the entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.ComponentModel;
using System.Threading;

namespace NationalInstruments.LabVIEW
{	
	internal sealed class SyncInvokeTable 
	{
		private Object m_lock;
		Hashtable m_syncInvokeTable; 
		
		public SyncInvokeTable() 
		{
			m_syncInvokeTable = new Hashtable();
			m_lock = new Object();
		}

		public void AddControl(Object key, ISynchronizeInvoke control)
		{
			// The handle is allocated before the lock is taken, so the lock covers only the table
			// update.
			Object gcHandle = GCHandle.Alloc(control, GCHandleType.Weak);
			Monitor.Enter(m_lock);
			try {
				Object oldHandle = m_syncInvokeTable[key];
				if (oldHandle != null)
					((GCHandle)oldHandle).Free();
				m_syncInvokeTable[key] = gcHandle;
			}
			finally {
				Monitor.Exit(m_lock);
			}
		}

		// The ISynchronizeInvoke stored for the object while its weak handle still holds it, else null.
		public ISynchronizeInvoke LookupControl(Object key)
		{
			Monitor.Enter(m_lock);
			try {
				Object gcHandle = m_syncInvokeTable[key];
				if (gcHandle == null)
					return null;
				return ((GCHandle)gcHandle).Target as ISynchronizeInvoke;
			}
			finally {
				Monitor.Exit(m_lock);
			}
		}

		public void RemoveControl(Object key)
		{
			Monitor.Enter(m_lock);
			try {
				Object gcHandle = m_syncInvokeTable[key];
				// The handle is freed before the entry goes, so the table never keeps a freed
				// handle.
				if (gcHandle != null) {
					((GCHandle)gcHandle).Free();
					m_syncInvokeTable.Remove(key);
				}
			}
			finally {
				Monitor.Exit(m_lock);
			}
		}
	}
}
