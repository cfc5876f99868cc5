/*
 * A license context that reports a fixed usage mode and keeps license keys in memory, keyed by
 * full type name. The Type overloads, called by the component-model licensing code, forward to the
 * string overloads, so keys can also be preset or read by name. The table is created lazily on the
 * first store.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace NationalInstruments.LabVIEW
{
	internal sealed class LVLicenseContext : LicenseContext
	{
		private Hashtable m_savedLicenseKeys = null;
		private LicenseUsageMode m_usageMode;

    	public LVLicenseContext(LicenseUsageMode mode) : base()
    	{
			m_usageMode = mode;
    	}

		public string GetSavedLicenseKey(string typeName)
		{
			Hashtable temp = m_savedLicenseKeys;
			if (temp == null) {
				return null;
			}
			// A name that was never stored yields null from the Hashtable indexer.
			return (string)temp[typeName];
		}

    	public override string GetSavedLicenseKey(Type type, Assembly resourceAssembly)
    	{
			return GetSavedLicenseKey(type.FullName);
    	}

    	public void SetSavedLicenseKey(string typeName, string key)
    	{
			if (m_savedLicenseKeys == null) {
				m_savedLicenseKeys = new Hashtable();
			}
			// Storing again under the same name replaces the earlier key.
			m_savedLicenseKeys[typeName] = key;			
    	}
    	
	    public override void SetSavedLicenseKey(Type type, string key)
    	{
			SetSavedLicenseKey(type.FullName, key);
    	}

	    public override LicenseUsageMode UsageMode
    	{
        	get
       	 	{
				return m_usageMode;
        	}
    	}
	}
}
