/*
 * Keeps one process-wide stack of event handlers and runs them when the current application domain
 * unloads or the process exits. The single instance subscribes itself to both events in its
 * constructor. AddHandler and the unload callback share one static lock, and enumerating the stack
 * runs the handlers newest first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;

namespace CrtImplementationDetails
{
	internal class ModuleUninitializer : Stack
	{
		private static object @lock = new Object();
		internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

		[SecuritySafeCritical]
		private ModuleUninitializer() : base()
		{
			EventHandler handler = new EventHandler(SingletonDomainUnload);
			AppDomain.CurrentDomain.DomainUnload += handler;
		    AppDomain.CurrentDomain.ProcessExit += handler;
		}
        
        [SecurityCritical]		
		[PrePrepareMethod]
		private void SingletonDomainUnload(Object source, EventArgs arguments)
		{
			lock (@lock) 
			{
				foreach (EventHandler handler in this)
				{
					handler(source, arguments);
				}
			}
		}

        [SecuritySafeCritical]
		internal void AddHandler(EventHandler handler)
		{
			lock (@lock) 
			{
				// Preparing the delegate ahead of time lets it run later during unload without
				// being compiled at that point.
				RuntimeHelpers.PrepareDelegate(handler);
				this.Push(handler);
			}
		}		
	}
}
