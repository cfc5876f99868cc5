using System;
using System.Reflection;
using System.Threading;
using System.Collections;

namespace NationalInstruments.LabVIEW
{
	internal sealed class CompInfoAssemblyResolver
	{
		/// <summary>
		/// Keys are lower-cased, so lookups ignore case. A later call for the same name replaces
		/// its path, and a null or empty path leaves any earlier entry in place.
		/// </summary>
		public static void RegisterAssemblyPath (String assemblyName, String assemblyPath)
		{
			String assemName = assemblyName.ToLower ();
			Monitor.Enter (m_pathRegistry);

			try
			{
				if (assemblyPath != null && assemblyPath.Length > 0)
					m_pathRegistry [assemName] = assemblyPath;
			}
			finally
			{
				Monitor.Exit (m_pathRegistry);
			}
		}

		public static Assembly Resolver (Object sender, ResolveEventArgs args)
		{
			Assembly assembly = null;
			String rv = null;
	
			try
			{
				String assemName = args.Name;

				if (assemName != null && assemName.Length > 0)
				{
					assemName = assemName.Trim ();
					String lowerName = assemName.ToLower ();

					// When compiled code is loaded into the UI thread, "lvexe.exe" runs inthe context of the exe.
					// so the assembly must be resolved by the LabVIEW versino that is running.
					string niLV = "nationalinstruments.labview,";
					// The trailing comma matches only this assembly's own name followed by its
					// attributes. "NationalInstruments.LabVIEW.Extra" and a bare name without a
					// comma go to the registry instead.
					if (String.Compare (assemName, 0, niLV, 0, niLV.Length, StringComparison.OrdinalIgnoreCase) == 0)
						// there will only ever be one version of NationalInstruments.LabVIEW.dll in memory, so
						// we need to avoid the situation where the assembly is loaded on one version of lvexe and
						// then reloaded on another.
						assembly = System.Reflection.Assembly.GetExecutingAssembly();
					else
					{
						// otherwise, look in the assembly registry
						Monitor.Enter (m_pathRegistry);
						try
						{
							rv = m_pathRegistry[lowerName] as String;
							if (rv != null && rv.Length > 0)
								assembly = Assembly.LoadFrom (rv);
						}
						finally
						{
							Monitor.Exit (m_pathRegistry);
						}
					}
				} // if assemName != null
			} // catch-all exception trap
			catch (System.Exception)
			{
				// Any failure yields null, so the runtime reports its usual load failure instead
				// of an exception from this handler.
				assembly = null;
			}
							
			return assembly;
		}

		private static Hashtable m_pathRegistry = new System.Collections.Hashtable ();
	}
}
