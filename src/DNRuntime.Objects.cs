using System;
using System.Text;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.Remoting;

namespace NationalInstruments.LabVIEW
{
    // Creating objects and invoking their methods.
    sealed partial class DNRuntime
    {
        // Creates an instance from arguments held as ObjectIds; by-ref results come back as new ObjectIds.
        public void CreateInstance(bool isDesigntime, Type type, int[] paramFlag,
            ref ObjectId[] Params, ref ObjectId instance, LVLicenseContext licenseContext)
        {
            // paramFlag must have at least as many entries as Params.
            object[] args = new object[Params.Length];
            for (int i = 0; i < Params.Length; i++)
                args[i] = Params[i].Target;

            // The constructor can write by-ref results into args. Only FOUT slots get new
            // ObjectIds; the others keep their old ones.
            CreateInstance(isDesigntime, type, paramFlag, args, ref instance, licenseContext);

            for (int i = 0; i < Params.Length; i++)
            {
                if ((paramFlag[i] & (int)eParamflags.PARAMFLAG_FOUT) != 0)
                    Params[i] = new ObjectId(args[i]);
            }
        }

        // Creates an instance with the public constructor that takes the arguments, under the
        // licence context given, else the runtime or design-time one; by-ref results go back into Params.
        public void CreateInstance(bool isDesigntime, Type type, int[] paramFlag,
            object[] Params, ref ObjectId instance, LVLicenseContext licenseContext)
        {
            // An explicit licence context takes precedence over the design-time and runtime ones.
            LicenseContext context = licenseContext;
            if (context == null)
                context = isDesigntime ? m_designtimeLicenseContext : m_runtimeLicenseContext;

            object created;
            // LicenseManager.CurrentContext is process-wide. The lock and the restore in finally
            // keep one creation's context from staying in effect for another.
            lock (m_licenseLock)
            {
                LicenseContext savedContext = LicenseManager.CurrentContext;
                LicenseManager.CurrentContext = context;
                try
                {
                    // A value type has no parameterless constructor among GetConstructors, so
                    // Activator makes the default value.
                    if (Params.Length == 0 && type.IsValueType)
                    {
                        created = Activator.CreateInstance(type);
                    }
                    else
                    {
                        object state;
                        // The binder can convert and reorder Params in place. It throws when no
                        // public constructor fits.
                        MethodBase constructor = Type.DefaultBinder.BindToMethod(BindingFlags.Public | BindingFlags.Instance,
                            type.GetConstructors(), ref Params, null, null, null, out state);
                        created = ((ConstructorInfo)constructor).Invoke(Params);
                    }
                }
                finally
                {
                    LicenseManager.CurrentContext = savedContext;
                }
            }
            instance = new ObjectId(created);
        }

        // Invokes a static or instance method. Slot 0 of types and Params is the return value,
        // the rest are the arguments; by-ref results go back into Params.
        public unsafe void InvokeMethod(int invokeType, Type type, Object invokingObject, String methodName,
            Type[] types, int[] paramFlag, Object[] Params, IntPtr tdArray)
        {
            try
            {
                // Params needs at least slot 0. For example, a method with two arguments has
                // Params.Length 3 and numArgs 2.
                int numArgs = Params.Length - 1;
                Type[] argTypes = new Type[numArgs];
                Object[] args = new Object[numArgs];
                Array.Copy(types, 1, argTypes, 0, numArgs);
                Array.Copy(Params, 1, args, 0, numArgs);

                // FlattenHierarchy lets static methods declared on base classes be found.
                BindingFlags flags = BindingFlags.Public | BindingFlags.FlattenHierarchy |
                    ((INVOKER_STATIC == invokeType) ? BindingFlags.Static : BindingFlags.Instance);
                MethodInfo methodInfo = LookupMethodInfo(type, methodName, argTypes, flags);
                if (methodInfo == null)
                {
                    throw new DNError(kDNErr_MethodNotFound, String.Format("Method {0}.{1} not found", type.FullName, methodName));
                }

                // Static calls are never moved to another thread.
                ISynchronizeInvoke invoker = null;
                if (INVOKER_STATIC != invokeType)
                {
                    // Only a local object, not a transparent proxy, is asked for its ISynchronizeInvoke.
                    if (false == RemotingServices.IsTransparentProxy(invokingObject))
                        invoker = invokingObject as ISynchronizeInvoke;
                    // An object that isn't an ISynchronizeInvoke itself can still have one
                    // recorded in the table, from the AddControl below.
                    if (invoker == null)
                        invoker = m_syncInvokeTable.LookupControl(invokingObject);
                }

                Object result;
                if ((invoker != null) && (invoker.InvokeRequired))
                {
                    // We need to invoke the method on the control's thread.
                    Delegate d = new InvokeDelegate(methodInfo.Invoke);
                    // Invoke blocks until the owning thread has run the method. The same args
                    // array receives the by-ref results.
                    result = invoker.Invoke(d, new Object[] { invokingObject, args });
                }
                else
                {
                    result = methodInfo.Invoke(invokingObject, args);
                }

                // Results are copied back only after the call has returned on whichever thread ran
                // it.
                Params[0] = result;
                Array.Copy(args, 0, Params, 1, numArgs);

                // Results that are ISynchronizeInvoke themselves are found by the cast above, so
                // only other results are recorded.
                if ((invoker != null) && (result != null) && (false == typeof(ISynchronizeInvoke).IsAssignableFrom(result.GetType())))
                {
                    // A control returned from a control's method is kept with the control's ISynchronizeInvoke.
                    if (ShouldAddToSyncInvokeTable(((IlvTypeDescriptor**)tdArray.ToPointer())[0]))
                    {
                        m_syncInvokeTable.AddControl(result, invoker);
                    }
                }
            }
            catch (DNError)
            {
                // Rethrown as is, so its code isn't replaced by the wrapper's 1172.
                throw;
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Error invoking");
                if (INVOKER_STATIC == invokeType)
                    sb.Append(" static");
                sb.AppendFormat(" method {0}.{1}", type.FullName, methodName);
                throw new DNError(sb.ToString(), e);
            }
        }

        private const int kDNErr_MethodNotFound = 1058;

        // Licence contexts are set process-wide while an instance is created.
        private static readonly object m_licenseLock = new object();
    }
}
