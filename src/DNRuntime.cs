#define DEBUG
using System;
using System.Text;
using System.Reflection;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace NationalInstruments.LabVIEW
{
    // Runtime services invoked from the C side on a registered instance of this class.
    sealed partial class DNRuntime
    {
        // Creates the converter, the license contexts and the lookup tables for the given application domain.
        public DNRuntime(int appDomain)
        {
            // One instance per application domain; every table and lock is created here, before
            // any member can use them.
            m_appDomain = appDomain;
            m_LVConvert = new LVConvert(appDomain);
            m_runtimeLicenseContext = new LVLicenseContext(LicenseUsageMode.Runtime);
            m_designtimeLicenseContext = new LVLicenseContext(LicenseUsageMode.Designtime);
            m_syncInvokeTable = new SyncInvokeTable();
            m_guidTable = new System.Collections.Hashtable();
            m_guidTableLock = new object();
            m_delegateTable = new System.Collections.Hashtable();
            m_delegateTableLock = new object();
        }
        /// <summary>
        /// Reads from the design-time context, which SetRuntimeLicenseKey keeps in step with the
        /// runtime one.
        /// </summary>
        public string GetRuntimeLicenseKey(string typeName)
        {
            if (m_runtimeLicenseContext == null)
            {
                throw new DNError(kDNErr_LicenseContextNotSpecified);
            }
            return m_designtimeLicenseContext.GetSavedLicenseKey(typeName);
        }
        public void SetRuntimeLicenseKey(string typeName, string licenseKey)
        {
            LVLicenseContext runtimeLicContext = m_runtimeLicenseContext;
            if (runtimeLicContext == null)
            {
                throw new DNError(kDNErr_LicenseContextNotSpecified);
            }
            // The key is written to both contexts so it is found whichever license mode is used
            // later.
            runtimeLicContext.SetSavedLicenseKey(typeName, licenseKey);
            m_designtimeLicenseContext.SetSavedLicenseKey(typeName, licenseKey);
        }
        // Releases the ObjectId's reference on the specified object instance.
        public void FreeInstance(ObjectId objectId, int removeObjFromSyncInvokeTable)
        {
            // Target must be read for RemoveControl before Finalize releases the ObjectId's
            // reference.
            if (removeObjFromSyncInvokeTable != 0)
            {
                m_syncInvokeTable.RemoveControl(objectId.Target);
            }
            objectId.Finalize();
        }

        // Returns a reference to the object referenced by objectId.
        public Object GetInstance(ObjectId objectId)
        {
            return objectId.Target;
        }



        // Gets or sets a static or instance property according to the getProperty flag.
        // For a set, pParameter holds the new property value;
        // for a get, pParameter receives the current value of the property.
        public unsafe
        void InvokeProperty(int invokeType, Type type, Object invokingObject,
            String propertyName,
            Type propertyType,
            [MarshalAs(UnmanagedType.U1)] bool getProperty,
            ref Object pParameter, IntPtr tdParam)
        {
            ISynchronizeInvoke invoker;
            try
            {
                IlvTypeDescriptor* pTd = (IlvTypeDescriptor*)tdParam.ToPointer();
                // Static access passes a null target. FlattenHierarchy lets inherited public
                // static properties be found, and the property type is not checked on this path.
                if (INVOKER_STATIC == invokeType)
                {
                    // Invoke Property service for static property
                    if (getProperty)
                    {
                        BindingFlags BF_STATIC_GETPROPERTY =
                            BindingFlags.Public | BindingFlags.Static |
                            BindingFlags.FlattenHierarchy | BindingFlags.GetProperty;
                        pParameter = type.InvokeMember(propertyName, BF_STATIC_GETPROPERTY, null, null, null);
                    }
                    else
                    {
                        BindingFlags BF_STATIC_SETPROPERTY =
                            BindingFlags.Public | BindingFlags.Static |
                            BindingFlags.FlattenHierarchy | BindingFlags.SetProperty;
                        Object[] rgParams = new object[] { pParameter };
                        type.InvokeMember(propertyName, BF_STATIC_SETPROPERTY, null, null, rgParams);
                    }
                }
                else
                {
                    // Instance lookup matches the name, the exact property type and no index
                    // parameters, so indexed properties are not reached here.
                    BindingFlags BF_PROPERTY =
                        BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.FlattenHierarchy;
                    if (getProperty)
                        BF_PROPERTY |= BindingFlags.GetProperty;
                    else BF_PROPERTY |= BindingFlags.SetProperty;

                    PropertyInfo propertyInfo = LookupPropertyInfo(type, propertyName, propertyType, BF_PROPERTY);
                    if (propertyInfo == null)
                    {
                        throw new DNError(kDNErr_PropertyNotFound);
                    }
                    // Only a local object, not a transparent proxy, is asked for its ISynchronizeInvoke.
                    invoker = null;
                    if (false == RemotingServices.IsTransparentProxy(invokingObject))
                        invoker = invokingObject as ISynchronizeInvoke;

                    if (invoker == null)
                    {
                        // If we don't have a ISI then try to get it out of our own table.
                        invoker = m_syncInvokeTable.LookupControl(invokingObject);
                    }

                    if (getProperty)
                    {
                        Object _pParameter = null;
                        // InvokeRequired means the calling thread does not own the control. Invoke
                        // runs the getter on the owning thread and waits for its result; the
                        // arguments are the target and a null index.
                        if ((invoker != null) && (invoker.InvokeRequired))
                        {
                            // We need to invoke the property on the controls CTL.
                            Delegate d = new GetValueDelegate(propertyInfo.GetValue);
                            Object[] GetterParameters = new Object[2] { invokingObject, null };
                            _pParameter = invoker.Invoke(d, GetterParameters);
                        }
                        else
                        {
                            // GetValue on the underlying object.
                            _pParameter = propertyInfo.GetValue(invokingObject, null);
                        }
                        pParameter = _pParameter;
                        // The returned object is recorded with the same invoker, so later calls on
                        // it are marshalled to the same thread. An object that is itself
                        // ISynchronizeInvoke is not recorded, since it is found by the cast above.
                        if ((invoker != null) && (_pParameter != null) && (false == typeof(ISynchronizeInvoke).IsAssignableFrom(_pParameter.GetType())))
                        {
                            // Add the new return object to the sync invokes table (if the return object is a UI control)
                            // Use the Td that was passed in to test whether or not to add the object to the sync invoke table.
                            // There are cases where we cannot create a new Td from the object and we will loose track of the control.
                            if (ShouldAddToSyncInvokeTable(pTd))
                            {
                                m_syncInvokeTable.AddControl(_pParameter, invoker);
                            }
                        }
                    }
                    else
                    {
                        Object _pParameter = pParameter;
                        if ((invoker != null) && (invoker.InvokeRequired))
                        {
                            // We need to invoke the property on the control's CTL.
                            Delegate d = new SetValueDelegate(propertyInfo.SetValue);
                            Object[] SetterParameters = new Object[3] { invokingObject, _pParameter, null };
                            // Only the local copy receives Invoke's result, which is null for the
                            // void setter; pParameter still holds the value the caller passed.
                            _pParameter = invoker.Invoke(d, SetterParameters);
                        }
                        else
                        {
                            // SetValue on the underlying object.
                            propertyInfo.SetValue(invokingObject, _pParameter, null);
                        }
                    }
                }
            }
            catch (DNError)
            {
                throw;
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Error accessing");
                if (INVOKER_STATIC == invokeType)
                    sb.Append(" static");
                sb.AppendFormat(" property {0}.{1}", type.FullName, propertyName);
                throw new DNError(sb.ToString(), e);
            }
        }

        // Gets or sets the value of a specified FIELD.  
        public void GetSetField(int invokeType, Type type, Object @object,
        String fieldName,
        [MarshalAs(UnmanagedType.U1)] bool getField, ref Object pParameter)
        {
            StringBuilder sb;
            try
            {
                // The default binding finds public fields only, static or instance. A missing
                // field is reported before either path runs.
                FieldInfo fieldInfo = type.GetField(fieldName);
                if (fieldInfo == null)
                {
                    throw new DNError(kDNErr_FieldNotFound);
                }
                if (INVOKER_STATIC == invokeType)
                {
                    // The static path looks the field up again by name with FlattenHierarchy, and
                    // passes a null target.
                    BindingFlags BF_STATIC_SETFIELD = BindingFlags.Public |
                        BindingFlags.Static | BindingFlags.FlattenHierarchy;
                    if (getField)
                    {
                        BF_STATIC_SETFIELD |= BindingFlags.GetField;
                        pParameter = type.InvokeMember(fieldName, BF_STATIC_SETFIELD, null, null, null);
                    }
                    else
                    {
                        BF_STATIC_SETFIELD |= BindingFlags.SetField;
                        Object[] rgParams = new object[] { pParameter };
                        type.InvokeMember(fieldName, BF_STATIC_SETFIELD, null, null, rgParams);
                    }
                }
                else
                {
                    // Instance fields are read and written directly on the calling thread, unlike
                    // properties, which may be marshalled.
                    if (getField)
                    {
                        pParameter = fieldInfo.GetValue(@object);
                    }
                    else
                    {
                        fieldInfo.SetValue(@object, pParameter);
                    }
                }
            }
            catch (DNError)
            {
                throw;
            }
            catch (Exception e)
            {
                sb = new StringBuilder();
                sb.Append("Error accessing");
                if (INVOKER_STATIC == invokeType)
                    sb.Append(" static");
                sb.AppendFormat(" field {0}.{1}", type.FullName, fieldName);
                throw new DNError(sb.ToString(), e);
            }
        }

        // Registers or unregisters the given callback for the given event.
        public void RegisterEvent(
        [MarshalAs(UnmanagedType.U1)] bool isRegister,
        Type type, ObjectId objectId, int eType, int eFlags,
        String eventName, 
                                          IntPtr viCBRef,
                                          IntPtr cookie, 
                                          IntPtr userParam)
        {
            Delegate delegateInstance;
            String guid;

            try
            {
                BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;
                EventInfo eventInfo = LookupEventInfo(type, eventName, flags);
                if (eventInfo == null)
                {
                    throw new DNError(kDNErr_EventNotFound);
                }
                // The key viCBRef@cookie@eventName identifies a registration, and the value
                // viCBRef@cookie@newGuid names its delegate in m_delegateTable. viCBRef 4660,
                // cookie 7 and event Click give the key "4660@7@Click". Registering the same key
                // again replaces the stored guid, so unregistering reaches the most recent
                // delegate.
                if (isRegister)
                {
                    // Generate a unique id for the callback.
                    System.Guid newGuid = System.Guid.NewGuid();
                    guid = viCBRef.ToString() + "@" + cookie.ToString() + "@" + newGuid.ToString();
                    String guidKey = viCBRef.ToString() + "@" + cookie.ToString() + "@" + eventName;
                    lock (m_guidTableLock)
                    {
                        m_guidTable[guidKey] = guid;
                    }
                }
                else
                {
                    // Get the existing guid for the callback to unregister.
                    String guidKey = viCBRef.ToString() + "@" + cookie.ToString() + "@" + eventName;
                    guid = (String)m_guidTable[guidKey];
                    if (null != guid)
                    {
                        lock (m_guidTableLock)
                        {
                            m_guidTable.Remove(guidKey);
                        }
                    }
                }

                // With type Button and event Click this is "Button_Click".
                String prefix = type.Name + "_" + eventName;
                Type eventHandlerType = eventInfo.EventHandlerType;
                Type cbReturnType = null;
                // For unregister, we don't need all this extra stuff.
                if (isRegister)
                {
                    // A delegate type's Invoke method carries the handler signature; its parameter
                    // and return types shape the generated handler.
                    MethodInfo method = eventHandlerType.GetMethod("Invoke");
                    if (method == null)
                    {
                        throw new DNError(kDNErr_EventHandlerTypeNotFound);
                    }
                    ParameterInfo[] paramInfo = method.GetParameters();
                    if (paramInfo == null)
                    {
                        throw new DNError(kDNErr_EventHandlerTypeNotFound);
                    }
                    Type[] cbParameterTypes = new Type[paramInfo.Length];
                    for (int i = 0; i < paramInfo.Length; ++i)
                    {
                        ParameterInfo info = paramInfo[i];
                        cbParameterTypes[i] = info.ParameterType;
                    }
                    cbReturnType = method.ReturnType;
                    CallbackInfo callbackInfo = new CallbackInfo();
                    callbackInfo.ViReference = viCBRef;
                    callbackInfo.Type = eType;
                    callbackInfo.Cookie = cookie;
                    callbackInfo.Flags = eFlags;
                    callbackInfo.UserParameter = userParam;
                    delegateInstance = CallbackHandler.CreateCallbackHandlerDelegate(eventHandlerType, prefix, cbParameterTypes, cbReturnType, ref callbackInfo);
                    lock (m_delegateTableLock)
                    {
                        // Stored before the handler is attached, because RemoveEventHandler needs
                        // this same delegate instance.
                        m_delegateTable[guid] = delegateInstance;
                    }

                    eventInfo.AddEventHandler(objectId.Target, delegateInstance);
                }
                else
                {
                    lock (m_delegateTableLock)
                    {
                        delegateInstance = (Delegate)m_delegateTable[guid];
                        m_delegateTable.Remove(guid);
                        VeppMap.Remove(viCBRef);
                    }
                    // With no stored delegate nothing can be detached, and code 1172 is raised.
                    if (null != delegateInstance)
                    {
                        eventInfo.RemoveEventHandler(objectId.Target, delegateInstance);
                    }
                    else
                    {
                        throw new DNError(kDNErr_UnableToRemoveEventHandler);
                    }
                }
            }
            catch (DNError)
            {
                throw;
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Error registering event {0}.{1}", type.FullName, eventName);
                throw new DNError(sb.ToString(), e);
            }
        }

        // Uses the given object to determine the underlying DN type.
        public unsafe
        void GetTypeInfoForObject(ObjectId objectId, IntPtr pTypeInfo)
        {
            LVTypeInfo* pLVTypeInfo = (LVTypeInfo*)pTypeInfo.ToPointer();
            Type typeOfObject = objectId.Target.GetType();
            if (typeOfObject.IsAbstract)
            {
                throw
                    new Exception(String.Format("Type of object was returned as {0}, which is an abstract type.",
                                                typeOfObject.FullName));
            }
            DNObjUtils.FillTypeInfo(typeOfObject, pLVTypeInfo);
        }

        // Frees the references for a given TypeInfo.
        public unsafe
        void FreeTypeInfo(IntPtr pTypeInfo)
        {
            DNObjUtils.FreeTypeInfo((LVTypeInfo*)pTypeInfo.ToPointer());
        }

        // Returns an IUnknown pointer for the given object.
        public IntPtr GetIUnknownForObject(ObjectId objectId)
        {
            // The returned pointer carries a reference that the caller must release.
            return Marshal.GetIUnknownForObject(objectId.Target);
        }

        // Returns the ObjectId for the given IUnknown.
        public ObjectId GetObjectForIUnknown(IntPtr pIUnknown)
        {
            // Each call wraps the result in a new ObjectId.
            return new ObjectId(Marshal.GetObjectForIUnknown(pIUnknown));
        }

        // Converts LabVIEW in param into DN object per specified LabVIEW type info
        public unsafe 
        ObjectId ConvertToDNType(IntPtr iPLvData, IntPtr iTd, Type type)
        {
            return Converter.ConvertToDNType(iPLvData.ToPointer(), (IlvTypeDescriptor*)iTd.ToPointer(), type);
        }
        // Converts LabVIEW out param into DN object per specified LabVIEW type info
        public unsafe object ConvertToDNTypeNew(IntPtr iPLvData, IntPtr iTd, Type type)
        {
            return Converter.ConvertToDNTypeNew(iPLvData.ToPointer(), (IlvTypeDescriptor*)iTd.ToPointer(), type);
        }
        // Converts LabVIEW input out param into an IntPtr.
        // On error, the LabVIEW out param is set to the default value.
        public unsafe 
        void ConvertToLVType(ref ObjectId pDNDataObject, IntPtr iPLvData, IntPtr iTd,
        [MarshalAs(UnmanagedType.U1)] bool freeData)
        {
            // The flag is passed to the converter as 1 or 0.
            Converter.ConvertToLVType(ref pDNDataObject, iPLvData.ToPointer(), (IlvTypeDescriptor*)iTd.ToPointer(), freeData ? 1 : 0);
        }
        // Converts LabVIEW out param into an IntPtr.
        // On error, the LabVIEW out param is set to the default value.
        public unsafe void ConvertToLVTypeNew(Object pDNDataObject, IntPtr iPLvData, IntPtr iTd)
        {
            Converter.ConvertToLVTypeNew(pDNDataObject, iPLvData.ToPointer(), (IlvTypeDescriptor*)iTd.ToPointer());
        }
        // Determines if type is the declaring type for objectId or any class that derives from it.  
        // This is a check that has to be done at run-time, since the static type  of objectId is 
        // not, in general, the real type of the object being passed (not the same thing, actually...).
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsDownCastOK(ObjectId objectId, Type type)
        {
            // IsInstanceOfType is false for a null target and true for derived types; a Button
            // target with type Control gives true.
            Object target = objectId.Target;
            return type.IsInstanceOfType(target);
        }

        // Only a .NET refnum can hold a control.
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool ShouldAddToSyncInvokeTable(IlvTypeDescriptor* td)
        {
            // A null descriptor, or any descriptor other than a .NET refnum, means the object is
            // not recorded.
            return td != null && td->Code == LVTypeCode.DotNetRefnum;
        }

        // Retrieves the Type for a given object.
        static private Type GetObjectType(String assemblyName, String assemblyPath,
            String typeName, ObjectId objectId)
        {
            // Resolution order: the object's runtime type; then typeName looked up in that type's
            // assembly; then typeName in an assembly loaded by name or path. The result is null
            // when none of these succeeds.
            Type type = null;
            if (objectId.IsNonNull)
            {
                Object theObject = objectId.Target;
                if (theObject != null)
                {
                    type = theObject.GetType();
                    Debug.Assert(type != null, "All objects have a Type");

                    if (typeName != null && String.Equals(typeName, type.FullName) == false)
                    {
                        // In the case where the underlying object is actually a sublcass (or derived type) of
                        // the static type of the parameter to be passed in to the method to be excuted
                        // (i.e. the way virtual method dispatching is supposed to work in a OO environment),
                        // we disregard the static type and use we invoke the dynamic (runtime) type of the object.
                        Debug.Assert(type.Assembly != null, "All Types live in an Assembly");
                        // Null when typeName is not defined in the object's assembly, which lets
                        // the assembly load below run.
                        type = type.Assembly.GetType(typeName);
                    }
                }
            }

            if (type == null && typeName != null)
            {
                // An assembly is loaded only if a name or a path is given.
                if ((assemblyName != null) || (assemblyPath != null))
                {
                    Assembly currentAssembly = DNObjUtils.LoadAnAssembly(assemblyName, assemblyPath);
                    if (currentAssembly != null)
                    {
                        type = currentAssembly.GetType(typeName);
                    }
                }
            }
            return type;
        }


        // Retrieves the MethodInfo for a given method.
        static private MethodInfo LookupMethodInfo(Type type, String methodName,
            Type[] parameterTypes, BindingFlags flags)
        {
            if (type != null && methodName != null && parameterTypes != null)
            {
                MethodInfo methodInfo = null;
                try
                {
                    // An ambiguous match is retried with CustomMethodBinder before giving up.
                    methodInfo = type.GetMethod(methodName, flags, null, parameterTypes, null);
                }
                catch (System.Reflection.AmbiguousMatchException)
                {
                    methodInfo = type.GetMethod(methodName, flags, new CustomMethodBinder(), parameterTypes, null);
                }

                // GetMethod on an interface does not search inherited interfaces, so each one from
                // GetInterfaces is tried, and the first match wins.
                if (methodInfo == null && type.IsInterface)
                {
                    Type[] interfaces = type.GetInterfaces();
                    for (int i = 0; i < interfaces.Length; i++)
                    {
                        methodInfo = LookupMethodInfo(interfaces[i], methodName, parameterTypes, flags);
                        if (methodInfo != null)
                            break;
                    }
                }

                return methodInfo;
            }
            // A null type, name or parameter list is rejected with ArgumentException.
            throw new ArgumentException();
        }

        // Retrieves the PropertyInfo for a given property.
        static private PropertyInfo LookupPropertyInfo(Type type, String propertyName,
            Type propertyType, BindingFlags flags)
        {
            if (type != null && propertyName != null && propertyType != null)
            {
                // Type.EmptyTypes restricts the match to properties without index parameters.
                PropertyInfo propertyInfo = type.GetProperty(propertyName, flags, null, propertyType, Type.EmptyTypes, null);
                if (propertyInfo == null && type.IsInterface)
                {
                    Type[] interfaces = type.GetInterfaces();
                    for (int i = 0; i < interfaces.Length; i++)
                    {
                        propertyInfo = LookupPropertyInfo(interfaces[i], propertyName, propertyType, flags);
                        if (propertyInfo != null)
                            break;
                    }
                }
                return propertyInfo;
            }
            // Inside InvokeProperty this ArgumentException is wrapped in a DNError by the general
            // catch.
            throw new ArgumentException();
        }

        // Retrieves the EventInfo for a given event.
        static private EventInfo LookupEventInfo(Type type, String eventName, BindingFlags flags)
        {
            // The flags in use include both Instance and Static, so either kind of event is found.
            EventInfo eventInfo = type.GetEvent(eventName, flags);
            if (eventInfo == null && type.IsInterface)
            {
                Type[] interfaces = type.GetInterfaces();
                for (int i = 0; i < interfaces.Length; i++)
                {
                    eventInfo = LookupEventInfo(interfaces[i], eventName, flags);
                    if (eventInfo != null)
                        break;
                }
            }
            return eventInfo;
        }

        LVConvert Converter
        {
            get
            {
                return m_LVConvert;
            }
        }

        /// <summary>
        /// Any invokeType other than 1 is treated as an instance access.
        /// </summary>
        private const int INVOKER_STATIC = 1;
        private const int kDNErr_LicenseContextNotSpecified = 1000;
        /// <summary>
        /// Missing properties and missing fields report the same code, 1058.
        /// </summary>
        private const int kDNErr_PropertyNotFound = 1058;
        private const int kDNErr_FieldNotFound = 1058;
        private const int kDNErr_UnableToRemoveEventHandler = 1172;
        private const int kDNErr_EventHandlerTypeNotFound = 1173;
        private const int kDNErr_EventNotFound = 1325;

        private unsafe int m_appDomain;
        private LVConvert m_LVConvert;

        // A LVLicenseContext object to store LicenseType keys to be shared by other instances accross all of LabVIEW that
        // are running in Runtime mode.        
        private LVLicenseContext m_runtimeLicenseContext;

        // A LVLicenseContext object to store LicenseType keys to be shared by other instances accross all of LabVIEW that
        // are running in Designtime mode.
        private LVLicenseContext m_designtimeLicenseContext;

        // This table is used to cache controls returned from property accessors.  The key is the object (e.g. the button) and
        // the value is the ISynchronizeInvoke (e.g. the form).  This table does *not* keep the object alive.  This table
        // allows the correct thread to invoke member functions on that object.  For example, the user can create a PictureBox
        // in LabVIEW, then pass that object back into UI thread for it to be drawn.
        private SyncInvokeTable m_syncInvokeTable;

        // Keeps track of the GUIDs of Event Handlers and their unique identifiers
        // as LabVIEW static Eteactors can hook up to the same methods multiple times
        // for multiple events and need to be saved uniquely.
        private System.Collections.Hashtable m_guidTable;

        // The sole object lock to guard access to the guid table.
        private System.Object m_guidTableLock;

        // Keeps track of Event Handler Delegates and their GUIDs
        // as the same Delegate has to be used to remove Event Handlers.
        private System.Collections.Hashtable m_delegateTable;

        // The sole object lock to guard access to the delegate table.
        private System.Object m_delegateTableLock;
    }
}
