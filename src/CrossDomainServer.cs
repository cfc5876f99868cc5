/*
 * Gives native code access to one application domain's .NET reflection, object creation, member
 * invocation, data conversion and licensing through C function pointers. Initialize claims a
 * per-domain singleton and builds the assembly and type caches and the DNRuntime helper. It then
 * wraps each DN* method in a delegate, keeps that delegate in a field and writes its native
 * pointer into the caller's setup structure. Native calls enter through those DN* methods. They
 * resolve assemblies and types through the lock-guarded caches in GetAssembly and GetType, pass
 * the work to DNReflect, DNObjUtils or DNRuntime, and turn exceptions into integer status codes,
 * sometimes with a message. Objects cross the boundary as integer handles wrapped by ObjectId, and
 * list or info results are native structures that the caller later returns to the matching DNFree*
 * entry.
 */
namespace NationalInstruments.LabVIEW
{
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;

using System.Drawing;

   public partial class CrossDomainServer : MarshalByRefObject
      {
      #region Constructors

      /// <summary>
      /// Leaves the object unbound, with domain id zero and no runtime. The caches, their lock and
      /// every exported entry come into being only when Initialize runs.
      /// </summary>
      public CrossDomainServer()
         {
         m_appDomain = 0;
         m_runtime = null;
         }

      #endregion 

      #region Unmanaged Calls

      /// <summary>
      /// Returns the object whose Initialize claimed the slot, or null before that. Static fields
      /// are held per application domain, so each domain has its own instance.
      /// </summary>
      unsafe public static CrossDomainServer Instance
         {
         get
            {
            return m_instance;
            }
         }

      static CrossDomainServer m_instance = null;

      /// <summary>
      /// Reads the CLR flag and resolve-path array from the native setup structure, then fills that
      /// same structure with one function pointer per exported entry. A null setup or a second call
      /// in the same domain throws DNError with mgeInvalidParameter.
      /// </summary>
      unsafe public void Initialize(int appDomain, IntPtr setup) 
         {
         // The setup arrives as an IntPtr, and this cast views it in its native layout so fields
         // can be read and written in place.
         LVAppDomainSetup * pSetup = (LVAppDomainSetup *)setup.ToPointer(); 

         // This is checked before the singleton slot is taken, so a null setup leaves Instance
         // unset and a later call with a valid setup can still succeed.
         if (pSetup == null)
            throw new DNError((int)eDotNetLVErrors.mgeInvalidParameter, 
               "No setup information passed to the CrossDomainServer");

         // A second Initialize in the same domain fails here even on a different object, because
         // the static slot is shared by the whole domain; the first object's state is left as it
         // was.
         if (null != m_instance)
            {
            throw new DNError((int)eDotNetLVErrors.mgeInvalidParameter, 
               "Attempt to reinitialize a .NET domain's CrossDomainServer");
            }
         else
            {
            m_instance = this;
            m_appDomain = appDomain;
            }

         // The caches and their lock exist only from this point. Monitor.Enter on the still-null
         // m_objLock throws ArgumentNullException, so GetAssembly, GetType and the DN* entries
         // need Initialize to have run first.
         m_AssemblyHandles = new Hashtable();
         m_Types = new Hashtable();
         m_objLock = new Object();

         // All instance creation, invocation, field, event, conversion and runtime-license work
         // below is forwarded to this object, which receives the same domain id that AppDomainId
         // reports.
         m_runtime = new DNRuntime(appDomain); 

         // There are some resolution issues with LabVIEW TypeDef's
         // being referring to by Type Instances.  This deletgate handles
         // the assembly resolution for LabVIEW TypeDefs.
         ResolveEventHandler resolver = new 
            ResolveEventHandler(CompInfoAssemblyResolver.Resolver); 
         // The handler is attached to the current domain, so it is consulted for every assembly
         // this domain fails to resolve, not only those loaded through this class.
         AppDomain.CurrentDomain.AssemblyResolve += resolver; 

         // Are there assembly resolver paths passed in?
         if (pSetup->bIsNewCLR == (uint) newCLRTypes.kNiNetNewCLRDomain)
            {
            // This runs only for a new CLR domain. Remoting is registered first. Then
            // numberOfAssemblies entries from the setup's assembly array go to the same
            // DNSetAssemblyResolvePaths that is also exported to native code further down.
            RegisterForDotNetRemoting();
            DNSetAssemblyResolvePaths((LVAssembly **)&pSetup->assemblyArray, (uint)pSetup->numberOfAssemblies); 
            }

         // Let's be nice to the folks using dotnet.config files
         AppDomainSetup appdomainSetup = AppDomain.CurrentDomain.SetupInformation;
         // SetupInformation describes the domain this code runs in. The configuration file is
         // applied only when it names a file that exists, so a domain without one skips remoting
         // configuration entirely.
         if (appdomainSetup != null)
         {
             if (File.Exists(appdomainSetup.ConfigurationFile))
             {
                 // .NET Remoting has special treatment for the third-party TCP "sink".
                 // If a dotnet config file is specified, then remoting will try and load it.
                 // If we don't do a configure ourselves, then it will attempt to Remoting.Configure
                 // this again, and fail....
                 System.Runtime.Remoting.RemotingConfiguration.Configure(appdomainSetup.ConfigurationFile);
             }
         }

         // Each export below follows the same three steps: build a delegate over a DN* method,
         // store it in a field, and write its native function pointer into the setup structure.
         // The field keeps the delegate reachable, because a function pointer held by native code
         // does not stop the garbage collector from collecting the delegate behind it.
         dGetCLRVersion uGetCLRversion = new dGetCLRVersion(DNGetCLRVersion); 
         m_dGetCLRVersion = uGetCLRversion; 

         // The pointer is written into the caller's structure, so once Initialize returns the
         // native side can call straight into this domain through these slots.
         pSetup->DNGetCLRVersion
            = GetFunctionPointerForDelegate( uGetCLRversion );

         // The release entry for the version string is exported next to the getter, so memory
         // allocated by DNObjUtils.ToUnicodeString is freed by the matching DNObjUtils helper
         // rather than by native code.
         dFreeCLRVersion uFreeCLRVersion = new dFreeCLRVersion(DNFreeCLRVersion); 
         m_dFreeCLRVersion = uFreeCLRVersion; 

         pSetup->DNFreeCLRVersion
            = GetFunctionPointerForDelegate( uFreeCLRVersion );

         dListAssembliesInGAC ulAssemblyListGAC = new dListAssembliesInGAC(DNListAssembliesInGAC); 
         m_dListAssembliesInGAC = ulAssemblyListGAC; 

         pSetup->DNListAssembliesInGAC
            = GetFunctionPointerForDelegate( ulAssemblyListGAC );

         dListAllLoadedAssemblies ulLoadedAssemblies 
            = new dListAllLoadedAssemblies(DNListAllLoadedAssemblies); 
         m_dListAllLoadedAssemblies = ulLoadedAssemblies; 

         pSetup->DNListAllLoadedAssemblies
            = GetFunctionPointerForDelegate( ulLoadedAssemblies );

         dGetReferencedAssemblies ugetReferencedAssemblies
            = new dGetReferencedAssemblies(DNGetReferencedAssemblies); 
         m_dGetReferencedAssemblies = ugetReferencedAssemblies; 

         pSetup->DNGetReferencedAssemblies
            = GetFunctionPointerForDelegate( ugetReferencedAssemblies );

         dFreeAssemblyList ufreeAssemblyList
            = new dFreeAssemblyList(DNFreeAssemblyList); 
         m_dFreeAssemblyList = ufreeAssemblyList; 

         pSetup->DNFreeAssemblyList
            = GetFunctionPointerForDelegate( ufreeAssemblyList );

         dFreeAssemblyInfoForDisplayList ufreeAssemDisplayList
            = new dFreeAssemblyInfoForDisplayList(DNFreeAssemblyInfoForDisplayList);
         m_dFreeAssemblyInfoForDisplayList = ufreeAssemDisplayList; 

         pSetup->DNFreeAssemblyInfoForDisplayList
            = GetFunctionPointerForDelegate( ufreeAssemDisplayList );

         dDiscoverAssembly ulDiscoverAssembly 
            = new dDiscoverAssembly(DNDiscoverAssembly); 
         m_dDiscoverAssembly = ulDiscoverAssembly; 

         pSetup->DNDiscoverAssembly
            = GetFunctionPointerForDelegate( ulDiscoverAssembly );

         dFreeAssembly ufreeAssembly
            = new dFreeAssembly(DNFreeAssembly); 
         m_dFreeAssembly = ufreeAssembly; 

         pSetup->DNFreeAssembly
            = GetFunctionPointerForDelegate( ufreeAssembly );

         dLookupAssemblyName ustrongName
            = new dLookupAssemblyName(DNLookupAssemblyName); 
         m_dLookupAssemblyName = ustrongName; 

         pSetup->DNLookupAssemblyName
            = GetFunctionPointerForDelegate( ustrongName );

         dGetClassInfo ugetClassInfo
            = new dGetClassInfo(DNGetClassInfo); 
         m_dGetClassInfo = ugetClassInfo; 

         pSetup->DNGetClassInfo
            = GetFunctionPointerForDelegate( ugetClassInfo );
         

         dFreeLVClassInfo ufreeLVClassInfo
            = new dFreeLVClassInfo(DNFreeLVClassInfo); 
         m_dFreeLVClassInfo = ufreeLVClassInfo; 

         pSetup->DNFreeLVClassInfo
            = GetFunctionPointerForDelegate( ufreeLVClassInfo );

         dListClassesInAssembly ulListClassesInAssembly 
            = new dListClassesInAssembly(DNListClassesInAssembly); 
         m_dListClassesInAssembly = ulListClassesInAssembly; 

         pSetup->DNListClassesInAssembly
            = GetFunctionPointerForDelegate( ulListClassesInAssembly );

         dFreeNamespaceArray ufreeNamespaceArray
            = new dFreeNamespaceArray(DNFreeNamespaceArray); 
         m_dFreeNamespaceArray = ufreeNamespaceArray; 

         pSetup->DNFreeNamespaceArray
            = GetFunctionPointerForDelegate( ufreeNamespaceArray );




         dListMethodsInClass ulListMethodInClass
            = new dListMethodsInClass(DNListMethodsInClass); 
         m_dListMethodsInClass = ulListMethodInClass;

         pSetup->DNListMethodsInClass
            = GetFunctionPointerForDelegate( ulListMethodInClass );

         dFreeLVMethList ufreeLVMethList
            = new dFreeLVMethList(DNFreeLVMethList); 
         m_dFreeLVMethList = ufreeLVMethList;

         pSetup->DNFreeLVMethList
            = GetFunctionPointerForDelegate( ufreeLVMethList );




         dListPropsInClass ulListPropsInClass
            = new dListPropsInClass(DNListPropsInClass); 
         m_dListPropsInClass = ulListPropsInClass; 

         pSetup->DNListPropsInClass
            = GetFunctionPointerForDelegate( ulListPropsInClass );
         
         
         dFreeLVPropList ufreeLVPropList
            = new dFreeLVPropList(DNFreeLVPropList); 
         m_dFreeLVPropList = ufreeLVPropList; 

         pSetup->DNFreeLVPropList
            = GetFunctionPointerForDelegate( ufreeLVPropList );




         dListEventsInClass ulListEventsInClass
            = new dListEventsInClass(DNListEventsInClass); 
         m_dListEventsInClass = ulListEventsInClass;

         pSetup->DNListEventsInClass
            = GetFunctionPointerForDelegate( ulListEventsInClass );

         dFreeLVEventList ufreeLVEventList
            = new dFreeLVEventList(DNFreeLVEventList); 
         m_dFreeLVEventList = ufreeLVEventList;

         pSetup->DNFreeLVEventList
            = GetFunctionPointerForDelegate( ufreeLVEventList );

         dClassInheritsFrom uClassInheritsFrom = new dClassInheritsFrom(DNClassInheritsFrom);
         m_dClassInheritsFrom  = uClassInheritsFrom;
         pSetup->DNClassInheritsFrom = GetFunctionPointerForDelegate(
            uClassInheritsFrom
            );



         dGetIconForType uGetIconForType = new dGetIconForType(DNGetIconForType);
         m_dGetIconForType = uGetIconForType;
         pSetup->DNGetIconForType = GetFunctionPointerForDelegate(
            uGetIconForType
            );

         dGetRuntimeLicenseKey uGetRuntimeLicenseKey = new dGetRuntimeLicenseKey(DNGetRuntimeLicenseKey);
         m_dGetRuntimeLicenseKey = uGetRuntimeLicenseKey;
         pSetup->DNGetRuntimeLicenseKey = GetFunctionPointerForDelegate(
            uGetRuntimeLicenseKey
            );

         dSetRuntimeLicenseKey uSetRuntimeLicenseKey = new dSetRuntimeLicenseKey(DNSetRuntimeLicenseKey);
         m_dSetRuntimeLicenseKey = uSetRuntimeLicenseKey;
         pSetup->DNSetRuntimeLicenseKey = GetFunctionPointerForDelegate(
            uSetRuntimeLicenseKey
            );

        // Two creation entries are exported. The older one identifies the type by an LVAssembly
        // plus a name and passes parameters as handle arrays. The New one identifies every type by
        // string triples and passes raw data with type descriptors.
        dCreateInstanceInDomain uCreateInstanceInDomain = new dCreateInstanceInDomain(DNCreateInstanceInDomain);
        m_dCreateInstanceInDomain = uCreateInstanceInDomain;
        pSetup->DNCreateInstanceInDomain = GetFunctionPointerForDelegate(
           uCreateInstanceInDomain
           );

        dCreateInstanceInDomainNew uCreateInstanceInDomainNew = new dCreateInstanceInDomainNew(DNCreateInstanceInDomainNew);
        m_dCreateInstanceInDomainNew = uCreateInstanceInDomainNew;
        pSetup->DNCreateInstanceInDomainNew = GetFunctionPointerForDelegate(
           uCreateInstanceInDomainNew
           );

        dPropNodeSetGet uPropNodeSetGet = new dPropNodeSetGet(DNPropNodeSetGet);
        m_dPropNodeSetGet = uPropNodeSetGet;
        pSetup->DNPropNodeSetGet = GetFunctionPointerForDelegate(
           uPropNodeSetGet
           );

         dInvokeMethod uInvokeMethod = new dInvokeMethod(DNInvokeMethod);
         m_dInvokeMethod = uInvokeMethod;
         pSetup->DNInvokeMethod = GetFunctionPointerForDelegate(
            uInvokeMethod
            );


        dRegisterEvent uRegisterEvent = new dRegisterEvent(DNRegisterEvent);
        m_dRegisterEvent = uRegisterEvent;
        pSetup->DNRegisterEvent = GetFunctionPointerForDelegate(
           uRegisterEvent
            );


         dGetTypeInfoForObject uGetTypeInfoForObject = new dGetTypeInfoForObject(DNGetTypeInfoForObject);
         m_dGetTypeInfoForObject = uGetTypeInfoForObject;
         pSetup->DNGetTypeInfoForObject = GetFunctionPointerForDelegate(
            uGetTypeInfoForObject
            );


         dFreeLVTypeInfo uFreeLVTypeInfo = new dFreeLVTypeInfo(DNFreeLVTypeInfo);
         m_dFreeLVTypeInfo = uFreeLVTypeInfo;
         pSetup->DNFreeLVTypeInfo = GetFunctionPointerForDelegate(
            uFreeLVTypeInfo
            );


         dGetIUnknownForObject uGetIUnknownForObject = new dGetIUnknownForObject(DNGetIUnknownForObject);
         m_dGetIUnknownForObject = uGetIUnknownForObject;
         pSetup->DNGetIUnknownForObject = GetFunctionPointerForDelegate(
            uGetIUnknownForObject
            );


         dGetObjectForIUnknown uGetObjectForIUnknown = new dGetObjectForIUnknown(DNGetObjectForIUnknown);
         m_dGetObjectForIUnknown  = uGetObjectForIUnknown;
         pSetup->DNGetObjectForIUnknown  = GetFunctionPointerForDelegate(
            uGetObjectForIUnknown
            );


         dConvertToDNType uConvertToDNType = new dConvertToDNType(DNConvertToDNType);
         m_dConvertToDNType = uConvertToDNType;
         pSetup->DNConvertToDNType = GetFunctionPointerForDelegate(
            uConvertToDNType
            );


         dConvertToLVType uConvertToLVType = new dConvertToLVType(DNConvertToLVType);
         m_dConvertToLVType = uConvertToLVType;
         pSetup->DNConvertToLVType = GetFunctionPointerForDelegate(
            uConvertToLVType
            );

         dIsDownCastOK uIsDownCastOK = new dIsDownCastOK(DNIsDownCastOK);
         m_dIsDownCastOK = uIsDownCastOK;
         pSetup->DNIsDownCastOK = GetFunctionPointerForDelegate(
            uIsDownCastOK
            );

         dCloseInstance uCloseInstance = new dCloseInstance(DNCloseInstance);
         m_dCloseInstance = uCloseInstance;
         // The setup slot is named DNCloseObject, but it is bound to DNCloseInstance.
         pSetup->DNCloseObject = GetFunctionPointerForDelegate(
            uCloseInstance
            );

         // License Context   
         dCreateLicenseContext uCreateLicenseContext = new dCreateLicenseContext(DNCreateLicenseContext);
         m_dCreateLicenseContext = uCreateLicenseContext;
         pSetup->DNCreateLicenseContext = GetFunctionPointerForDelegate(
            uCreateLicenseContext
            );


         dDestroyLicenseContext uDestroyLicenseContext = new dDestroyLicenseContext(DNDestroyLicenseContext);
         m_dDestroyLicenseContext = uDestroyLicenseContext;
         pSetup->DNDestroyLicenseContext = GetFunctionPointerForDelegate(
            uDestroyLicenseContext
            );

         dGetSavedLicenseKey uGetSavedLicenseKey = new dGetSavedLicenseKey(DNGetSavedLicenseKey);
         m_dGetSavedLicenseKey = uGetSavedLicenseKey;
         pSetup->DNGetSavedLicenseKey = GetFunctionPointerForDelegate(
            uGetSavedLicenseKey
            );

         dSetSavedLicenseKey uSetSavedLicenseKey = new dSetSavedLicenseKey(DNSetSavedLicenseKey);
         m_dSetSavedLicenseKey = uSetSavedLicenseKey;
         pSetup->DNSetSavedLicenseKey = GetFunctionPointerForDelegate(
            uSetSavedLicenseKey
            );

        // Exporting DNSetAssemblyResolvePaths lets native code change the resolve paths after
        // Initialize, beyond the single call made for new CLR domains.
        dSetAssemblyResolvePaths uSetAssemblyResolvePaths = new dSetAssemblyResolvePaths(DNSetAssemblyResolvePaths);
        m_dSetAssemblyResolvePaths = uSetAssemblyResolvePaths;
        pSetup->DNSetAssemblyResolvePaths = GetFunctionPointerForDelegate(
            uSetAssemblyResolvePaths
            );

        dInvokeProperty uInvokeProperty = new dInvokeProperty(DNInvokeProperty);
        m_dInvokeProperty = uInvokeProperty;
        pSetup->DNInvokeProperty = GetFunctionPointerForDelegate(
            uInvokeProperty
            );

        dGetSetField uGetSetField = new dGetSetField(DNGetSetField);
        m_dGetSetField = uGetSetField;
        pSetup->DNGetSetField = GetFunctionPointerForDelegate(
            uGetSetField
            );
         }
      #endregion

      #region Remoting

      /// <summary>
      /// Setting a zero initial lease time makes remoting treat this object's lease as infinite, so
      /// the server is not disconnected for lease expiry while native code still holds its
      /// pointers. A lease already past its Initial state is returned unchanged.
      /// </summary>
      public override object InitializeLifetimeService()
         {
         System.Runtime.Remoting.Lifetime.ILease lease 
            = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
         if (lease.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial)
            {
            lease.InitialLeaseTime = TimeSpan.Zero;
            }
         return lease;
         }

      #endregion

      #region Cross Domain Accessors

      /// <summary>
      /// This is the id the native caller handed to Initialize, not AppDomain.Id. It stays zero
      /// until Initialize runs.
      /// </summary>
      public int AppDomainId
         {
         get 
            {
            return m_appDomain;
            }
         }

      /// <summary>
      /// The class derives from MarshalByRefObject, so a call made through a proxy from another
      /// domain executes here. The property therefore yields the domain that hosts the server, not
      /// the caller's domain.
      /// </summary>
      public AppDomain AppDomain
         {
         get
            {
            return AppDomain.CurrentDomain;
            }
         }

      /// <summary>
      /// Stores or replaces the entry under key. The Hashtable indexer overwrites an existing key
      /// instead of throwing, so two threads that both load the same assembly end up with one
      /// entry. The lock is released in finally even if the insert throws.
      /// </summary>
      public void AddAssembly(Assembly value, string key)
         {
         Monitor.Enter(m_objLock);
         try
            {
            m_AssemblyHandles[key] = value;
            }
         finally
            {
            Monitor.Exit(m_objLock);
            }
         }

      /// <summary>
      /// Reports whether key is cached. The U1 return marshaling makes the bool a single byte for
      /// native callers instead of the default four-byte BOOL.
      /// </summary>
      [return : MarshalAs(UnmanagedType.U1)] 
      public bool LookUpAssembly (string key)
         {
         bool bAssemblyFound = false;
         Monitor.Enter(m_objLock);
         try
            {
            bAssemblyFound = m_AssemblyHandles.Contains(key);
            }
         finally
            {
            Monitor.Exit(m_objLock);
            }
         return bAssemblyFound;
         }

      /// <summary>
      /// Returns null for a key that is not cached, because the Hashtable indexer yields null for a
      /// missing key rather than throwing.
      /// </summary>
      public Assembly RetrieveAssembly (string key)
         {
         Assembly assembly = null;
         Monitor.Enter(m_objLock);
         try
            {
            assembly = (Assembly)m_AssemblyHandles[key];
            }
         finally
            {
            Monitor.Exit(m_objLock);
            }
         return assembly;
         }

      /// <summary>
      /// Follows the same overwrite and locking rules as AddAssembly, but for the type cache.
      /// GetType builds the keys as the assembly name followed directly by the type name.
      /// </summary>
      public void AddType(Type value, string key)
         {
         Monitor.Enter(m_objLock);
         try
            {
            m_Types[key] = value;
            }
         finally
            {
            Monitor.Exit(m_objLock);
            }
         }

      /// <summary>
      /// Type-cache counterpart of LookUpAssembly, with the same single-byte bool return.
      /// </summary>
      [return : MarshalAs(UnmanagedType.U1)] 
      public bool LookUpType (string key)
         {
         bool bAssemblyFound = false;
         Monitor.Enter(m_objLock);
         try
            {
            bAssemblyFound = m_Types.Contains(key);
            }
         finally
            {
            Monitor.Exit(m_objLock);
            }
         return bAssemblyFound;
         }

      public Type RetrieveType (string key)
         {
         Type type = null;
         Monitor.Enter(m_objLock);
         try
            {
            type = (Type)m_Types[key];
            }
         finally
            {
            Monitor.Exit(m_objLock);
            }
         return type;
         }

      /// <summary>
      /// Loads cache-first. A name seen before is served from m_AssemblyHandles; otherwise
      /// DNObjUtils.LoadAnAssembly is tried, and only a non-null result is cached, so a failed load
      /// is retried on every later call. The check and the insert are separate lock sections, so
      /// concurrent first calls may both load. The key is the name alone, so the same name with a
      /// different path returns whatever was cached first.
      /// </summary>
      public Assembly GetAssembly (string assemblyName, string assemblyPath)
         {
         if (assemblyName != null && assemblyPath != null)
            {
            Assembly assem;

            if (!LookUpAssembly(assemblyName))
               {
               assem = DNObjUtils.LoadAnAssembly(assemblyName, assemblyPath);
               if (assem != null)
                  AddAssembly(assem, assemblyName);
               }
            else
               {
               assem = RetrieveAssembly(assemblyName);
               }

            // A null assembly becomes mgeCouldNotLoadAssembly, with a message made of the fixed
            // prefix followed by the path that was tried.
            if (assem == null)
               {
               StringBuilder strBuilder = new StringBuilder(); 
               strBuilder.Append("loading the assembly from path "); 
               strBuilder.Append(assemblyPath); 
               throw new DNError((int)eDotNetLVErrors.mgeCouldNotLoadAssembly, 
                  strBuilder.ToString());
               }
            return assem;
            }
         else
            {
            // Reached when either the name or the path is null. The error carries no message.
            throw new DNError((int) eDotNetLVErrors.mgeInvalidParameter);
            }
         }

      /// <summary>
      /// Reads the strong name and codebase as null-terminated UTF-16 strings and forwards them to
      /// the string overload, so both share one cache and one key format. new String(char*) gives
      /// an empty string for a null pointer, so that overload's null check does not fire from here.
      /// </summary>
      unsafe public Assembly GetAssembly (LVAssemblyInfo * assembly)
         {
         if (assembly == null)
            {
            throw new DNError((int) eDotNetLVErrors.mgeInvalidParameter);
            }
         else
            {
            Assembly iAssembly = GetAssembly(new String(assembly->strongName),
               new String(assembly->codebase));
            if (iAssembly == null)
               {
               StringBuilder strBuilder = new StringBuilder(); 
               strBuilder.Append("loading the assembly from path "); 
               strBuilder.Append(new String(assembly->codebase)); 
               throw new DNError((int)eDotNetLVErrors.mgeCouldNotLoadAssembly, 
                  strBuilder.ToString());
               }
            return iAssembly;
            }
         }

      /// <summary>
      /// Uses the same cache-first logic as the string overload, written out inline and keyed by
      /// the strong name only. Its strings come from new String(char*), so an empty codebase
      /// reaches LoadAnAssembly as an empty string rather than being rejected.
      /// </summary>
      unsafe public Assembly GetAssembly (LVAssembly * assembly)
         {
         if (assembly == null)
            {
            throw new DNError((int) eDotNetLVErrors.mgeInvalidParameter);
            }
         else
            {
            Assembly nAssembly;
            String AssemblyKey = new String(assembly->strongName);

            if (!LookUpAssembly(AssemblyKey))
               {
               nAssembly = DNObjUtils.LoadAnAssembly(new String(assembly->strongName),
                                                   new String(assembly->codebase));
               if (nAssembly != null)
                  AddAssembly(nAssembly, AssemblyKey);
               }
            else
               {
               nAssembly = RetrieveAssembly(AssemblyKey);
               }

            if (nAssembly == null)
               {
               StringBuilder strBuilder = new StringBuilder(); 
               strBuilder.Append("loading the assembly from path "); 
               strBuilder.Append(new String(assembly->codebase)); 
               throw new DNError((int)eDotNetLVErrors.mgeCouldNotLoadAssembly, 
                  strBuilder.ToString());
               }

            return nAssembly;
            }
         }

      /// <summary>
      /// Resolves a type by loading or reusing its assembly, then caching Assembly.GetType results
      /// under assemblyName + typeName. For example, assembly "Lib" and type "Ns.Widget" give the
      /// key "LibNs.Widget". Assembly.GetType(string) returns null for an unknown name, which is
      /// not cached and is reported as mgeTypeLoadFailure on every call.
      /// </summary>
      public Type GetType (string typeName, string assemblyName, string assemblyPath)
         {
         if (assemblyName != null && typeName != null && assemblyPath != null)
            {
            Type type;

            Assembly assembly = GetAssembly (assemblyName, assemblyPath);

            String typeKey = assemblyName + typeName;
            if (!LookUpType(typeKey))
               {
               type = assembly.GetType(typeName);
               if (type != null)
                  AddType(type, typeKey);
               }
            else
               {
               type = RetrieveType(typeKey);
               }

            if (type == null)
               {
               throw new DNError((int)eDotNetLVErrors.mgeTypeLoadFailure);
               }
            return type;
            }
         else
            {
            throw new DNError((int)eDotNetLVErrors.mgeInvalidParameter);
            }
         }

      /// <summary>
      /// Resolves the assembly through GetAssembly(LVAssembly*) and builds the key as strong name
      /// plus type name. Because the key has the same shape as in the string overload, both
      /// overloads share entries whenever the strong name equals the assembly name passed there.
      /// </summary>
      unsafe public Type GetType (LVAssembly * assembly, string typeName)
         {
         if (assembly != null && typeName != null)
            {
            Type type;
            String typeKey;

            Assembly nAssembly = GetAssembly(assembly);

            typeKey = new String(assembly->strongName) + typeName;
            if (!LookUpType(typeKey))
               {
               type = nAssembly.GetType(typeName);
               if (type != null)
                  AddType(type,typeKey); 
               }
            else
               {
               type = RetrieveType(typeKey);
               }

            if (type == null)
               {
               throw new DNError((int)eDotNetLVErrors.mgeTypeLoadFailure);
               }
            return type;
            }
         else
            {
            throw new DNError((int)eDotNetLVErrors.mgeInvalidParameter);
            }
         }
      #endregion

      #region Unmanaged Call Wrappers

      #region DLL Interface

      /// <summary>
      /// strncpy from the C runtime is declared with a Delegate as its destination. Interop
      /// marshals a delegate argument as a native function pointer that calls back into it.
      /// </summary>
      [DllImport("MSVCRT.dll", CallingConvention = CallingConvention.Cdecl)]
      unsafe static extern void * strncpy(Delegate pd, [In] IntPtr src, int size);

      /// <summary>
      /// Obtains a delegate's native function pointer. strncpy with a count of zero copies nothing
      /// and does not read the null source, and it returns its destination argument unchanged,
      /// which here is the marshaled function pointer.
      /// </summary>
      unsafe IntPtr GetFunctionPointerForDelegate(Delegate d)
         {
         return new IntPtr(strncpy(d, IntPtr.Zero, 0));
         }

      #endregion

      #region Delegates

      //  CLR Version
      unsafe delegate int dGetCLRVersion([In] char ** CLRVersion);

      //  Object Freeing
      unsafe delegate int dFreeCLRVersion([In] char ** CLRVersion);

      //  Assembly Interface
      unsafe delegate int dListAssembliesInGAC(LVAssemblyList ** ppAssemblyList);

      //  Assembly Interface
      unsafe delegate int dListAllLoadedAssemblies(LVAssemblyInfoForDisplayList** ppAssemList);

      /// <summary>
      /// Each delegate mirrors the native signature of one exported slot: an int status return,
      /// char* arguments as null-terminated UTF-16 text, and outputs through pointers. Those with
      /// an LStr*** errStrOut can also return a message on failure.
      /// </summary>
      unsafe delegate int dGetReferencedAssemblies(LVAssembly * assembly, LVAssemblyList** ppAssemblyList);

      //  Object Freeing
      unsafe delegate int dFreeAssemblyList ( LVAssemblyList ** ppAssemblyList);

      unsafe delegate int dFreeAssemblyInfoForDisplayList ( LVAssemblyInfoForDisplayList** ppAssemblyList); 


      // Assembly Discovery
      unsafe delegate int dDiscoverAssembly ( LVAssembly * lvAssemblyIn, LVAssembly * lvAssemblyOut, int * pIsDifferentAssembly);
      unsafe delegate int dFreeAssembly ( LVAssembly * pAssembly );

      // Key Discovery
      unsafe delegate int dLookupAssemblyName ( [In] char * absolutePath, char ** ppFullName, LStr *** errStrOut );


      // Class Info / Navigation
      unsafe delegate int dGetClassInfo ( LVAssembly * pAsmInfo, [In]char * typeName, LVClassInfo * pClassInfo );

      /// <summary>
      /// Returns only a status. DNListClassesInAssembly writes the namespace and class results into
      /// the LVAssemblyInfo passed in.
      /// </summary>
      unsafe delegate int dListClassesInAssembly ( LVAssemblyInfo * pAsmInfo, int flags );


      // Namespace Navigation
      unsafe delegate int dFreeNamespaceArray ( LVNamespaceInfo ** ppNameSpaceArray, int numElems );


      // Class Navigation
      unsafe delegate int dListMethodsInClass ( LVAssembly * lvAssembly, [In]char * typeName, 
         LVMethList ** ppMethodList , int bLoadMeths);

      unsafe delegate int dListPropsInClass ( LVAssembly * lvAssembly, [In]char * typeName, LVPropList ** ppPropList);

      unsafe delegate int dListEventsInClass ( LVAssembly * lvAssembly, [In]char * typeName, LVEventList ** ppEventList);

      /// <summary>
      /// These release entries take the structure pointer itself, not its address. Unlike
      /// dFreeAssemblyList, they cannot reset the caller's pointer.
      /// </summary>
      unsafe delegate int dFreeLVClassInfo ( LVClassInfo * pClassInfo);
      unsafe delegate int dFreeLVMethList ( LVMethList * pMethodList );
      unsafe delegate int dFreeLVPropList ( LVPropList * pPropList);
      unsafe delegate int dFreeLVEventList ( LVEventList * pEventList);


      // Class Reflection
      unsafe delegate int dClassInheritsFrom ([In]LVAssembly * childAssembly, [In]char * childTypeName, 
         [In]LVAssembly * parentAssembly, [In]char * parentTypeName, int * retval);


      // Icon Stuff
      unsafe delegate int dGetIconForType(LVAssembly * lvAssembly, [In]char * typeName, 
         HICON__ ** phIcon, LStr *** errStrOut);


      // Shared License Key Editing
      unsafe delegate int dGetRuntimeLicenseKey(LVAssembly * lvAssembly, 
         [In]char * typeName,  char ** pbstrLicenseKey, LStr *** errStrOut);

      /// <summary>
      /// The setter takes the key as a BSTR pointer, while the getter above writes a BSTR back
      /// through a char**.
      /// </summary>
      unsafe delegate int dSetRuntimeLicenseKey(LVAssembly * lvAssembly, 
         [In]char * typeName, [In] char * bstrLicenseKey, LStr *** errStrOut);


      // Instance Creation / Destruction
      unsafe delegate int dCreateInstanceInDomain(int isDesigntime,
         LVAssembly * lvAssembly, [In]char * typeName, int numParams,
         int * paramFlagArray, int * paramDataArray, int * pInstance, int licenseContext, LStr *** errStrOut);

      /// <summary>
      /// String triples in wcharArr (type name, assembly name, assembly path) replace the
      /// LVAssembly pointer used by the older creation delegate. The first triple names the class,
      /// and one more follows for each parameter.
      /// </summary>
      unsafe delegate int dCreateInstanceInDomainNew(int isDesigntime, 
         int numParams, int* paramFlagArray, int* classInstance, 
         int licenseContext,
         byte** LVData, [In]char** wcharArr, [In]IlvTypeDescriptor** tdrArr,
         LStr *** errStrOut);


      /// <summary>
      /// The invoked type and the property type are given as separate LVAssembly and name pairs.
      /// pParam carries an object handle in both directions.
      /// </summary>
      unsafe delegate int dInvokeProperty(int invokeType, 
         LVAssembly * lvAssembly, [In]char * typeName, int objectId, 
         [In]char * propertyName, int * pParam, LVAssembly * lvPropTypeAssembly, 
         [In]char * propTypeName, int getProp,
         [In]IlvTypeDescriptor ** td, LStr *** errStrOut);

      unsafe delegate int dGetSetField(int invokeType,
         LVAssembly * lvAssembly, [In]char * typeName, int objectId, 
         [In]char * fieldName, int * pParam, int getField, LStr *** errStrOut);

      // Common Invoker
      unsafe delegate int dInvokeMethod(int invokeType, 
         int objectId, [In]char * methodName, int numParams, [In]int * paramFlagArray,
         byte** LVData, int nProps, [In]char** propArr, [In]int* isField, [In]char** wcharArr,
         [In]IlvTypeDescriptor** tdrArr, LStr *** errStrOut);

      //render claster prop node list
      unsafe delegate int dPropNodeSetGet(int objectId, int invokeType, byte** LVData,
         int* isRead, int* isFieldArr, int numProplists, [In]int* listCount, [In]char** wcharArr,
         [In]IlvTypeDescriptor** tdrArr, LStr *** errStrOut);

      /// <summary>
      /// The three void pointers are forwarded unread, as IntPtr values, to
      /// DNRuntime.RegisterEvent.
      /// </summary>
      unsafe delegate int dRegisterEvent(int bReg, LVAssembly * lvAssembly, [In]char * typeName, 
         int objectId, uint eType, uint eFlags, [In]char * szEventName, 
         [In]void* vepp, [In]void * cookie, [In]void * userParam, LStr *** errStrOut);


      // Type Descriptor Management
      unsafe delegate int dGetTypeInfoForObject(int objectId, LVTypeInfo * pLVTypeInfo,
         LStr *** errStrOut);

      unsafe delegate int dFreeLVTypeInfo(LVTypeInfo * pLVTypeInfo);

      // LV - DN Type Conversion
      unsafe delegate int dConvertToDNType([In]void * pLvData, [In]IlvTypeDescriptor * td,
         LVAssembly * lvAssembly,
         [In]char * typeName, int * pDNData, LStr *** errStrOut);

      /// <summary>
      /// Takes the handle by pointer because DNConvertToLVType may replace the handle the caller
      /// holds.
      /// </summary>
      unsafe delegate int dConvertToLVType(int * pDNDataObject, 
         [In]void * pLvData, [In]IlvTypeDescriptor * td, int bFreeData, LStr *** errStrOut);


      // Test Capablities
      unsafe delegate int dIsDownCastOK(int objectId, LVAssembly * lvAssembly,
         [In]char * typeName, int * isOK, LStr *** errStrOut);

      // Free Memory
      delegate int dCloseInstance(int instance, int removeObjFromSyncInvokeTable);


      // Type Descriptor Management
      unsafe delegate int dGetIUnknownForObject(int objectId, IUnknown** ppIUnknown,
         LStr *** errStrOut);

      unsafe delegate int dGetObjectForIUnknown(IUnknown * pIUnknown, int * pObjectId,
         LStr *** errStrOut);



      // License Context Management
      unsafe delegate int dCreateLicenseContext(int * licenseContext, int usageMode,
         LStr *** errStrOut);

      unsafe delegate int dDestroyLicenseContext(int licenseContext,
         LStr *** errStrOut);


      unsafe delegate int dGetSavedLicenseKey(int licenseContext, LVAssembly * lvAssembly,
         [In] char* typeName, char** bstrLicenseKey, LStr *** errStrOut);

      unsafe delegate int dSetSavedLicenseKey(int licenseContext, LVAssembly * lvAssembly,
         [In] char * typeName, [In] char * bstrLicenseKey, LStr *** errStrOut);

      /// <summary>
      /// Initialize calls this directly for new CLR domains, and it is also exported for native
      /// code.
      /// </summary>
      unsafe delegate int dSetAssemblyResolvePaths(LVAssembly** lvAssemblyArray, uint size);


      #endregion

      #region Definitions
      // Class Info / Navigation
      unsafe int DNGetCLRVersion([In] char ** CLRVersion)
         {
         *CLRVersion = DNObjUtils.ToUnicodeString(System.Environment.Version.ToString());

         // Returns the running CLR's Environment.Version as text in major.minor.build.revision
         // form. The string is allocated by DNObjUtils.ToUnicodeString and is meant to be released
         // through DNFreeCLRVersion.
         return (int)eDotNetLVErrors.Success;
         }

      //  Object Freeing
      unsafe int DNFreeCLRVersion([In] char ** CLRVersion)
         {
         // Frees the string returned by DNGetCLRVersion and then nulls the caller's pointer so it
         // no longer refers to freed memory.
         DNObjUtils.FreeUnicodeString(*CLRVersion);
         *CLRVersion= null;

         return (int)eDotNetLVErrors.Success;
         }

      //  Assembly Interface
      unsafe int DNListAssembliesInGAC(LVAssemblyList ** ppAssemblyList)
         {
         int rt = (int) eDotNetLVErrors.Success;

         // A null output address is rejected before anything is written. The result is then
         // cleared so the finally block can tell whether DNReflect attached a list.
         if (ppAssemblyList == null)
            return ((int) eDotNetLVErrors.mgeInvalidParameter);

         *ppAssemblyList = null;

         try
            {
            *ppAssemblyList = DNReflect.ListGACAssemblies();
            }
         catch (System.Exception e)
            {
            // This mapping recurs throughout the file. The exception becomes a DNError; its code
            // is returned when one is produced, otherwise kDotNetLoadDispatchFailure. The
            // exception itself is not rethrown.
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }
         finally
            {
            // On failure, any list already attached is freed and the pointer reset, so the caller
            // does not receive a list together with a non-success code.
            if (rt != (int)eDotNetLVErrors.Success && *ppAssemblyList != null)
               {
               DNFreeAssemblyList(ppAssemblyList);
               *ppAssemblyList = null;
               }
            }

         return rt;
         }

      //  Assembly Interface
      unsafe int DNListAllLoadedAssemblies(LVAssemblyInfoForDisplayList** ppAssemList)
         {
         // Same pattern as the GAC listing: reject a null address, clear the result, map
         // exceptions, and free any attached list on failure.
         if (ppAssemList == null)
            return ((int) eDotNetLVErrors.mgeInvalidParameter);

         *ppAssemList = null;
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            *ppAssemList = DNReflect.ListAllLoadedAssemblies();
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }
         finally
            {
            if (rt != (int)eDotNetLVErrors.Success && *ppAssemList != null)
               {
               DNFreeAssemblyInfoForDisplayList(ppAssemList);
               *ppAssemList = null;
               }
            }

         return rt;
         }

      unsafe int DNGetReferencedAssemblies(LVAssembly * assembly, LVAssemblyList** ppAssemblyList)
         {
         int rt = (int) eDotNetLVErrors.Success;

         if (ppAssemblyList == null)
            return ((int) eDotNetLVErrors.mgeInvalidParameter);

         *ppAssemblyList = null;

         try
            {
            // The assembly is resolved inside the try, so a null or unloadable LVAssembly comes
            // back as a status code instead of an exception.
            Assembly assem = GetAssembly(assembly);
            *ppAssemblyList = DNReflect.GetReferencedAssemblies(assem);
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }
         finally
            {
            if (rt != (int)eDotNetLVErrors.Success && *ppAssemblyList != null)
               {
               DNFreeAssemblyList(ppAssemblyList);
               *ppAssemblyList = null;
               }
            }

         return rt;
         }

      //  Free Lv Assemblylist
      unsafe int DNFreeAssemblyList(LVAssemblyList ** ppAssemblyList)
         {
         // A null address or a null list counts as success and does nothing, so callers can pass
         // an empty result without checking it first.
         if (ppAssemblyList != null && (*ppAssemblyList) != null)
            {
            int rt = (int) eDotNetLVErrors.Success;

            try
               {
               DNReflect.FreeAssemblyList(ppAssemblyList);
               }
            catch (System.Exception e)
               {
               DNError dnErr = DNError.DNErrorFromException(e); 
               if (dnErr != null)
                  rt = dnErr.ErrorCode;
               else
                  rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
               }

            return rt;
            }

         return (int) eDotNetLVErrors.Success;
         }

      unsafe int DNFreeAssemblyInfoForDisplayList(LVAssemblyInfoForDisplayList** ppAssemList)
         {
         if (ppAssemList != null && (*ppAssemList) != null)
            {
            int rt = (int) eDotNetLVErrors.Success;

            try
               {
               DNReflect.FreeAssemblyInfoForDisplayList(ppAssemList);
               }
            catch (System.Exception e)
               {
               DNError dnErr = DNError.DNErrorFromException(e); 
               if (dnErr != null)
                  rt = dnErr.ErrorCode;
               else
                  rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
               }

            return rt;
            }

         return (int) eDotNetLVErrors.Success;
         }

      // Free An Assemblies Info
      unsafe int DNFreeAssembly(LVAssembly * pAssembly)
         {
         // A null record is a successful no-op.
         if (pAssembly == null)
            return (int) eDotNetLVErrors.Success;

         int rt =  (int) eDotNetLVErrors.Success;
         try
            {
            DNReflect.FreeAssembly(pAssembly);
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      // Key Discovery
      unsafe int DNLookupAssemblyName ( [In] char * absolutePath, [In, Out] char ** pBstr, LStr *** errStrOut )
         {
         DNError dnErr = null;
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            if (absolutePath != null)
               {
               String resultName;

               // AssemblyName.GetAssemblyName reads the name from the file's manifest without
               // loading the assembly into this domain. FullName is the display name including
               // version, culture and public key token.
               resultName = System.Reflection.AssemblyName.GetAssemblyName(
                              new String(absolutePath)).FullName;
               // The name is returned as a BSTR made by DNObjUtils.ToBSTR. *pBstr is written only
               // on success.
               IntPtr key = DNObjUtils.ToBSTR(resultName);
               *pBstr = (char *)key.ToPointer();
               }
            else
               {
               // A null path returns mgeInvalidParameter with no message, because dnErr stays
               // null.
               rt = (int) eDotNetLVErrors.mgeInvalidParameter;
               }
            }
         catch (System.IO.FileNotFoundException e) 
            {
            // Each exception kind gets its own code. A missing file maps to
            // mgeCouldNotLoadAssembly; a bad image and every other exception map to
            // kDotNetLoadDispatchFailure.
            dnErr = DNError.DNErrorFromException(e); 
            rt =  (int) eDotNetLVErrors.mgeCouldNotLoadAssembly;
            }
         catch (System.BadImageFormatException e) 
            {
            dnErr = DNError.DNErrorFromException(e); 
            rt = (int) eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e); 
            rt = (int) eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         // When DNErrorFromException produced a DNError, the code chosen above is replaced by the
         // value ExtractErrorMsg returns after it has been given errStrOut for the message.
         if (dnErr != null)
            rt = DNError.ExtractErrorMsg(dnErr, errStrOut);

         return rt;
         }

      // Class Info / Navigation
      unsafe int DNGetClassInfo ( LVAssembly * lvAssembly, [In]char * typeName, LVClassInfo * pClassInfo  )
         {
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            // GetType loads and caches the assembly and the type first. DNReflect then fills the
            // caller's LVClassInfo, which is later returned through DNFreeLVClassInfo.
            DNReflect.GetClassInfoForType(GetType(lvAssembly, new String(typeName)), 
               pClassInfo);
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      // Free Resources
      unsafe int DNFreeLVClassInfo ( LVClassInfo * pClassInfo)
         {
         if (pClassInfo == null)
            return (int) eDotNetLVErrors.Success;

         int rt = (int) eDotNetLVErrors.Success;
         try
            {
            DNReflect.FreeClassInfo(pClassInfo);
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }
         
         return rt;
         }

      // Class List In A NameSpace
      unsafe int DNListClassesInAssembly ( LVAssemblyInfo * pAsmInfo, int flags )
         {
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            // On failure this entry ignores the DNError's own code and returns kDotNetLoadFailure.
            // DNErrorFromException is still called on the exception.
            DNReflect.ListNameSpaces(GetAssembly(pAsmInfo), flags, pAsmInfo);
            }
         catch (System.Exception e)
            {
            DNError.DNErrorFromException(e);
            rt = (int)eDotNetLVErrors.kDotNetLoadFailure;
            }

         return rt;
         }


      // Free Namespace Array
      unsafe int DNFreeNamespaceArray ( LVNamespaceInfo ** ppNameSpaceArray, int numElems )
         {
         // Only a null array pointer short-circuits. numElems is passed to DNReflect as given.
         if (ppNameSpaceArray == null)
            return ((int) eDotNetLVErrors.Success);

         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            DNReflect.FreeNamespaceArray(ppNameSpaceArray, numElems);
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }


      // Class Properties & Methods
      unsafe int DNListMethodsInClass ( LVAssembly * lvAssembly, [In]char * typeName, 
         LVMethList ** ppMethodList, int bLoadMeths)
         {
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            *ppMethodList = null;

            // bLoadMeths becomes a bool, so any nonzero value enables it. Resolving the type
            // inside the try means load failures take the same failure path as listing failures.
            DNReflect.ListMethodsInClass(GetType(lvAssembly, new String(typeName)),
                ppMethodList, bLoadMeths != 0);
            }
         catch (System.Exception e)
            {
            // Any failure returns the fixed mgeFailedToListMembers instead of the DNError's code.
            DNError.DNErrorFromException(e);
            rt = (int) eDotNetLVErrors.mgeFailedToListMembers;
            }
         finally
            {
            // Cleanup reads the output again. If the call failed after a list was attached, the
            // list is freed and the caller sees null.
            LVMethList * pMethodList = *ppMethodList;
            if (rt != (int) eDotNetLVErrors.Success && pMethodList != null)
               {
               // Something Failed, Free Memory
               DNFreeLVMethList(pMethodList);
               *ppMethodList = null;
               }
            }
         
         return rt;
         }

      unsafe int DNFreeLVMethList ( LVMethList * pMethodList )
         {
         if (pMethodList == null)
            return (int) eDotNetLVErrors.Success;

         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            DNReflect.FreeMethodList(pMethodList);
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNListPropsInClass ( LVAssembly * lvAssembly, [In]char * typeName, LVPropList ** ppPropList)
         {
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            *ppPropList = null;

            DNReflect.ListPropsInClass(GetType(lvAssembly, new String(typeName)),
                ppPropList);
            }
         catch (System.Exception e)
            {
            // Same cleanup rules as the method listing, with the fixed code
            // mgeFailedToListProperties.
            DNError.DNErrorFromException(e);
            rt = (int) eDotNetLVErrors.mgeFailedToListProperties;
            }
         finally
            {
            LVPropList * pPropList = *ppPropList;
            if (rt != (int) eDotNetLVErrors.Success && pPropList != null)
               {
               // Something Failed, Free Memory
               DNFreeLVPropList(pPropList);
               *ppPropList = null;
               }
            }
         
         return rt;
         }

      unsafe int DNFreeLVPropList(LVPropList * pPropList)
         {
         if (pPropList == null)
            return (int) eDotNetLVErrors.Success;

         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            DNReflect.FreePropertyList(pPropList);
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNListEventsInClass ( LVAssembly * lvAssembly, [In]char * typeName, LVEventList ** ppEventList)
         {
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            *ppEventList = null;

            DNReflect.ListEventsInClass(GetType(lvAssembly, new String(typeName)),
                ppEventList);
            }
         catch (System.Exception e)
            {
            // Same cleanup rules as the method listing, with the fixed code mgeFailedToListEvents.
            DNError.DNErrorFromException(e);
            rt = (int) eDotNetLVErrors.mgeFailedToListEvents;
            }
         finally
            {
            LVEventList * pEventList = *ppEventList;
            if (rt != (int) eDotNetLVErrors.Success && pEventList != null)
               {
               // Something Failed, Free Memory
               DNFreeLVEventList(pEventList);
               *ppEventList = null;
               }
            }
         
         return rt;
         }

      unsafe int DNFreeLVEventList(LVEventList * pEventList)
         {
         if (pEventList == null)
            return (int) eDotNetLVErrors.Success;

         int rt = (int) eDotNetLVErrors.Success;
         
         try
            {
            DNReflect.FreeEventList(pEventList);
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNClassInheritsFrom([In]LVAssembly * childAssembly, [In]char * childTypeName, 
         [In]LVAssembly * parentAssembly, [In]char * parentTypeName, [Out] int * retval)
         {
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            // Both types are resolved through the caches. *retval becomes 1 when a child-type
            // value is assignable to the parent type (the same type, a subclass or an implemented
            // interface) and 0 otherwise; a type compared with itself gives 1. *retval is written
            // only on success.
            Type childType = GetType(childAssembly, new String(childTypeName));
            Type parentType = GetType(parentAssembly, new String(parentTypeName));

            *retval =  parentType.IsAssignableFrom(childType) ? 1 : 0;
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNGetIconForType(LVAssembly * lvAssembly, [In]char * typeName, 
         HICON__ ** phIcon, LStr *** errStrOut)
         {
         DNError dnErr = null;
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            Type type = GetType(lvAssembly, new String(typeName));
            Object[] objAttributes;
            Image image = null;
            Bitmap bitmap;

            // Looks for an image in this order: the type's ToolboxBitmapAttribute, counting
            // inherited ones; if there is none, an embedded bitmap resource found for the type;
            // then, if either step produced null, the DefaultControl.bmp resource from the Windows
            // Forms Control type.
            objAttributes = type.GetCustomAttributes(
               typeof(ToolboxBitmapAttribute), true);
            if (objAttributes != null && objAttributes.Length > 0)
               {
               image = ((ToolboxBitmapAttribute) objAttributes[0]).GetImage(type);
               }
            else
               {
               image =
                  ToolboxBitmapAttribute.GetImageFromResource(type, null, 
                  false);
               }

            if (image == null)
               {
               image =
                  ToolboxBitmapAttribute.GetImageFromResource(typeof(Control), 
                  "DefaultControl.bmp", false);
               }

            // Stays zero when no image was found, so phIcon receives null and the call still
            // reports success.
            IntPtr hIcon = IntPtr.Zero;
            if (image != null)
               {
               // GetHicon needs a Bitmap, so any other Image kind is first copied into a new
               // Bitmap. Only that copy is disposed separately; the original image is disposed in
               // both cases.
               bitmap = image as Bitmap;
               if (bitmap == null)
                  bitmap = new Bitmap(image);
               // GetHicon creates a native icon handle that is not destroyed here. It is handed to
               // the caller through phIcon, who then holds it.
               hIcon = bitmap.GetHicon();
               if (bitmap != image)
                  bitmap.Dispose();
               image.Dispose();
               }

            *phIcon = (HICON__ *)hIcon.ToPointer();
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }
         
         return rt;
         }

      unsafe int DNGetRuntimeLicenseKey(LVAssembly * lvAssembly, 
         [In]char * typeName,  [In, Out] char ** pbstrLicenseKey, LStr *** errStrOut)
         {
         if (pbstrLicenseKey == null)
         {
             return (int)eDotNetLVErrors.mgeInvalidParameter;
         }

         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;
         try
            {
            Type type = GetType(lvAssembly, new String(typeName));
            
            // The runtime's key store is queried by the type's FullName, and the key is returned
            // as a BSTR. Apart from the output address, arguments are checked only by GetType
            // inside the try.
            IntPtr key = DNObjUtils.ToBSTR(m_runtime.GetRuntimeLicenseKey(type.FullName));

            *pbstrLicenseKey = (char *)key.ToPointer();
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNSetRuntimeLicenseKey(LVAssembly * lvAssembly, 
         [In]char * typeName, [In] char * bstrLicenseKey, LStr *** errStrOut)
         {
         if (bstrLicenseKey == null)
         {
             return (int)eDotNetLVErrors.mgeInvalidParameter;
         }
            
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;
         try
            {
            Type type = GetType(lvAssembly, new String(typeName));

            IntPtr bstrLicenseKeyIntPtr = new IntPtr((void *)bstrLicenseKey);
            // PtrToStringBSTR takes the length from the prefix stored before the pointer, instead
            // of scanning for a terminator.
            string s = Marshal.PtrToStringBSTR(bstrLicenseKeyIntPtr);

            // The key is stored under type.FullName, the same key DNGetRuntimeLicenseKey reads.
            m_runtime.SetRuntimeLicenseKey(type.FullName, s);
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);

            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      // Instance Creation / Destruction
      unsafe int DNCreateInstanceInDomain(int isDesigntime, 
         LVAssembly * lvAssembly, [In]char * typeName, int numParams,
         int * paramFlagArray, int * paramDataArray, int * pInstance, int licenseContext, LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         ObjectId[] Params = null;
         DNError dnErr = null;

         try
            {
            Type type;

            type = GetType(lvAssembly, new String (typeName));

            // pInstance is optional and works in both directions. When given, its handle seeds
            // instanceId and the resulting handle is written back; when null, a default ObjectId
            // is used and no handle is returned.
            ObjectId instanceId = new ObjectId();
            if (pInstance != null)
               {
               instanceId = new ObjectId ( *pInstance);
               }

            // Each parameter arrives as an integer handle wrapped in ObjectId. numParams entries
            // are read from both arrays, so each must hold at least that many.
            Params = new ObjectId[numParams];
            Params.Initialize();

            int[] paramFlag = new int[numParams];

            for (int p=0; p<numParams;++p)
               {
               Params[p] = new ObjectId(paramDataArray[p]);
               paramFlag[p] = paramFlagArray[p];
               }

            LVLicenseContext pLicenseContext = null;
            // Zero means no license context. Any other value has its Target cast to
            // LVLicenseContext, so a handle to another object type throws InvalidCastException,
            // which is reported through the error path.
            if (licenseContext != 0)
               {
               ObjectId id = new ObjectId(licenseContext);
               object licenseObj = id.Target;
               pLicenseContext = (LVLicenseContext) licenseObj;
               }

            bool isDesigntimeBool = (isDesigntime != 0);
            
            // Params is passed by ref so the runtime can replace handles for arguments it returns.
            m_runtime.CreateInstance(isDesigntimeBool, type, paramFlag, ref Params, ref instanceId, pLicenseContext);

            if (pInstance != null)
               *pInstance = instanceId.ToNative();

            // Write IN/OUT Params Back
            for (int p=0; p<numParams;++p)
               {
               // Every parameter handle is written back, not only outputs, so the native array
               // mirrors what the runtime left in Params.
               paramDataArray[p] = Params[p].ToNative();
               }
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }
         
         return rt;
         }

      unsafe int DNCreateInstanceInDomainNew(int isDesigntime, 
         int numParams, int* paramFlagArray, 
         int* classInstance, int licenseContext,
         byte** LVData, char** wcharArr, IlvTypeDescriptor** tdrArr,
         LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            Type type;
            // wcharArr is a flat array of string triples in the order type name, assembly name,
            // assembly path. Indices 0 to 2 name the class to create.
            type = GetType(new String (wcharArr[0]), 
               new String (wcharArr[1]), 
               new String (wcharArr[2]));

            ObjectId instance = new ObjectId();
            if (classInstance != null)
               {
               instance = new ObjectId(*classInstance);
               }

            LVLicenseContext pLicenseContext = null;
            if (licenseContext != 0)
               {
               ObjectId id = new ObjectId(licenseContext);
               object licenseObj = id.Target;
               pLicenseContext = (LVLicenseContext) licenseObj;
               }

            Type[] typesAry = new Type[numParams];
            object[] Params = new object[numParams];
            int[] paramFlag = new int[numParams];

            // Parameter triples start at index 3, and totalIn also counts the class triple. With
            // numParams = 2, totalIn = 9, so i takes the values 3 and 6, filling typesAry[0] from
            // indices 3 to 5 and typesAry[1] from 6 to 8.
            int totalIn = (numParams + 1) * 3;
            for (int i=3, j=0; i<totalIn; i+=3, ++j)
               {
               char** pWchrAry = wcharArr + i;
               typesAry[j] = GetType(new String (pWchrAry[0]), 
                  new String (pWchrAry[1]), 
                  new String (wcharArr[i+2]));

               }

            for (int p=0; p<numParams;++p)
               {
               paramFlag[p] = paramFlagArray[p];
               // Each raw value LVData[p] is converted to a .NET object using descriptor tdrArr[p]
               // and target type typesAry[p], so all three arrays are indexed by the same p.
               DNConvertToDNType(LVData[p], 
                  tdrArr[p], 
                  typesAry[p], ref Params[p]);

               // A parameter flagged as output without a default has its recorded type replaced by
               // the by-ref form; for example, Int32 becomes Int32&.
               int flags = paramFlag[p];
               if ((flags & (int)eParamflags.PARAMFLAG_FOUT) != 0 &&
                  (flags & (int)eParamflags.PARAMFLAG_FHASDEFAULT) == 0)
                  {
                  typesAry[p] = typesAry[p].MakeByRefType();
                  }
               }

            bool isDesigntimeBool = (isDesigntime != 0);
            
            // Params is passed here without ref. Changes the runtime makes to output arguments
            // still come back through the array's elements.
            m_runtime.CreateInstance(isDesigntimeBool, type, paramFlag, Params, ref instance, pLicenseContext);
            if (classInstance != null)
               *classInstance = instance.ToNative();

            // Write IN/OUT Params Back
            for (int p=0; p<numParams;++p)
               {
               // Only arguments flagged as output are converted back into the caller's buffers,
               // using the same descriptors. A null result leaves its buffer untouched because the
               // helper returns early.
               if ((paramFlag[p] & (int)eParamflags.PARAMFLAG_FOUT) != 0)
                  {
                  DNConvertToLVType(Params[p], LVData[p], 
                     tdrArr[p]);
                  }
               }
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }
         
         return rt;
         }

      // Common Invoker
      unsafe int DNInvokeProperty(int invokeType, 
         LVAssembly * lvAssembly, [In]char * typeName, int objectId, 
         [In]char * propertyName, int * pParam, LVAssembly * lvPropTypeAssembly, 
         [In]char * propTypeName, int getProp,
         [In]IlvTypeDescriptor ** td, LStr *** errStrOut)
         {
         int rt;
         DNError dnErr = null;

         object param = null;
         try
            {
            Type type = GetType(lvAssembly, new String (typeName));
            Type propType = GetType(lvPropTypeAssembly, new String (propTypeName));

            // pParam holds a handle in both directions: its target is the value to set, or the
            // slot the getter fills. After the call, the resulting object gets a new handle, which
            // is written back either way.
            ObjectId paramHandle = new ObjectId(*pParam);
            param = paramHandle.Target;

            ObjectId invokingObject = new ObjectId (objectId);
            object invokingObjectObject = invokingObject.Target;

            // td points to a descriptor pointer. The descriptor it points to is passed to the
            // runtime as an IntPtr.
            IntPtr typePtr = new IntPtr(*td);

            // getProp selects the direction of the access; GetDottedProp passes true when it reads
            // a value along a path.
            bool getPropBool = (getProp != 0);

            m_runtime.InvokeProperty(invokeType, type, invokingObjectObject, 
               new String (propertyName), propType, getPropBool, ref param, typePtr);

            // Write The Argument Back
            ObjectId objectParam = new ObjectId (param);
            *pParam = objectParam.ToNative();

            rt = (int) eDotNetLVErrors.Success;
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNGetSetField(int invokeType,
         LVAssembly * lvAssembly, [In]char * typeName, int objectId, 
         [In]char * fieldName, int * pParam, int getField, LStr *** errStrOut)
         {
         int rt;
         DNError dnErr = null;

         object param = null;
         try
            {
            Type type = GetType(lvAssembly, new String (typeName));

            ObjectId paramHandle = new ObjectId(*pParam);
            param = paramHandle.Target;

            ObjectId invokingObject = new ObjectId (objectId);
            object invokingObjectObject = invokingObject.Target;

            bool getFieldBool = (getField != 0);

            // Same handle round trip as DNInvokeProperty, but without a property type or
            // descriptor.
            m_runtime.GetSetField(invokeType, type, invokingObjectObject, 
                        new String (fieldName), getFieldBool, ref param);

            // Write The Argument Back
            ObjectId objectParam = new ObjectId (param);
            *pParam = objectParam.ToNative();

            rt = (int) eDotNetLVErrors.Success;
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      // Common Invoker
      unsafe int DNInvokeMethod(int invokeType, 
         int objectId, [In]char * methodName, int numParams, [In]int * paramFlagArray,
         byte** LVData, int nProps, [In]char** propArr, [In]int* isField, [In]char** wcharArr,
         [In]IlvTypeDescriptor** tdrArr, LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            Type[] typesAry = new Type[numParams];
            object[] Params = new object[numParams];
            int[] paramFlag = new int[numParams];

            // wcharArr uses the same triple layout as the New creation entry. Indices 0 to 2 name
            // the invoking type, and one triple per parameter follows.
            char** pWcharArr = wcharArr + 0;

            Type invokingType = GetType(new String (pWcharArr[0]), 
               new String (pWcharArr[1]), 
               new String (pWcharArr[2]));
            // objectId is resolved to its live object before any dotted-property walk replaces it.
            object invokingObject = (new ObjectId (objectId)).Target;

            if (nProps != 0)
               {
               // For a dotted property path, the invoking type and object are replaced by the end
               // of the chain. The path starts at propArr + 3 and its descriptors at tdrArr + 3,
               // and each hop consumes four strings.
               GetDottedProp(ref invokingType, ref invokingObject, nProps, propArr + 3,
                  invokeType, isField, tdrArr + 3);
               
               // We've evaluated all the special goofiness for specified dotted typing from LV
               // Property Nodes, so just make the invoke he normal way
               invokeType = 0;
               }

            // pWcharArr now points at index 3, so totalIn leaves out the invoking-type triple.
            // With numParams = 2, totalIn = 6 and i takes the values 0 and 3, reading indices 3 to
            // 5 and 6 to 8 of wcharArr.
            pWcharArr = wcharArr + (0+1)*3;
            int totalIn = (numParams) * 3;
            for (int i=0, j=0; i<totalIn; i+=3, ++j)
               {
               char** ptrToWchrArr = pWcharArr + i;
               typesAry[j] = GetType(new String (ptrToWchrArr[0]), 
                  new String (ptrToWchrArr[1]), 
                  new String (pWcharArr[i+2]));
               }

            for (int p=0; p<numParams;++p)
               {
               paramFlag[p] = paramFlagArray[p];
               DNConvertToDNType(LVData[p], 
                  tdrArr[p], 
                  typesAry[p], ref Params[p]);

               // Parameter 0 keeps its plain type even when flagged as output; only parameters
               // from index 1 on can receive a by-ref type.
               if (p > 0)
                  {
                  int flags = paramFlag[p];
                  if ((flags & (int)eParamflags.PARAMFLAG_FOUT) != 0 &&
                     (flags & (int)eParamflags.PARAMFLAG_FHASDEFAULT) == 0)
                     {
                     typesAry[p] = typesAry[p].MakeByRefType();
                     }
                  }

               }

            // Besides the per-parameter conversions, the whole descriptor array is passed to the
            // runtime as a single pointer.
            IntPtr tdArray = new IntPtr((void *)tdrArr);

            m_runtime.InvokeMethod(invokeType, invokingType, invokingObject, 
               new String (methodName), typesAry,
               paramFlag, Params, tdArray);

            // Output arguments are converted back after the call, as in
            // DNCreateInstanceInDomainNew.
            for (int p=0; p<numParams;++p)
               {
               if ((paramFlag[p] & (int)eParamflags.PARAMFLAG_FOUT) != 0)
                  {
                  DNConvertToLVType(Params[p], LVData[p], 
                     tdrArr[p]);
                  }
               }
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      /// <summary>
      /// Walks a chain of property or field reads, each hop reading from the previous hop's result.
      /// Hop i uses four strings: propArr[0] is the member name and propArr[1..3] give the member's
      /// type as type name, assembly name and path. isField[i] chooses field or property, and td[i]
      /// supplies the descriptor. With nProps = 2, the walk reads propArr[0..3] and then
      /// propArr[4..7].
      /// </summary>
      unsafe void GetDottedProp(ref Type invokingType, ref object invokingObject, int nProps,
         char** propArr, int invokeType, int* isField, IlvTypeDescriptor** td)
         {
         int i;
         object param = null;

         for (i = 0; i < nProps; ++i)
            {
            Type propType = GetType(new String (propArr[1]),
               new String (propArr[2]),
               new String (propArr[3]));

            if (isField[i] != 0)
               {
               m_runtime.GetSetField(invokeType,
                  invokingType, invokingObject, 
                  new String (propArr[0]),
                  true, ref param);
               }
            else
               {
               IntPtr typePtr = new IntPtr(td[i]);

               m_runtime.InvokeProperty(invokeType,
                  invokingType, invokingObject, 
                  new String (propArr[0]),
                  propType, true, ref param, typePtr);
               }

            // The value just read becomes the next target, and the member's declared type becomes
            // its type. invokeType is cleared so only the first hop uses the caller's invoke kind.
            invokingObject = param;
            invokingType = propType;
            invokeType = 0;
            
            // Moves to the next four-string record.
            propArr+=4;
            }
         }

      unsafe int DNRegisterEvent(int bReg, LVAssembly * lvAssembly, [In]char * typeName, 
         int objectId, uint eType, uint eFlags, [In]char * szEventName, 
         [In]void* vepp, [In]void * cookie, [In]void * userParam, LStr *** errStrOut)
         {
         int rt;
         DNError dnErr = null;

         try
            {
            Type type = GetType(lvAssembly, new String (typeName));

            String eventName = new String (szEventName);

            // The callback-related pointers are wrapped without being read and passed on. The
            // owning object is passed as its ObjectId rather than as the resolved object.
            IntPtr pUserParam = new IntPtr(userParam);
            IntPtr pCookie = new IntPtr(cookie);
            IntPtr pVtable = new IntPtr(vepp);


            ObjectId objectEventOwner = new ObjectId (objectId);

            bool bRegBool = (bReg != 0);
            m_runtime.RegisterEvent(bRegBool, type, objectEventOwner, (int)eType, (int)eFlags, 
               eventName, pVtable, pCookie, pUserParam);

            rt = (int) eDotNetLVErrors.Success;
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }


         return rt;
         }

      // Type Descriptor Management
      unsafe int DNGetTypeInfoForObject(int objectId, LVTypeInfo * pTypeInfo, 
         LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            IntPtr pTypeInfoIntPtr = new IntPtr((void *)pTypeInfo);

            ObjectId objId = new ObjectId (objectId);

            // The runtime fills the caller's LVTypeInfo, which is later returned through
            // DNFreeLVTypeInfo.
            m_runtime.GetTypeInfoForObject(objId, pTypeInfoIntPtr);
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNFreeLVTypeInfo(LVTypeInfo * pTypeInfo)
         {
         if (pTypeInfo == null)
            return (int) eDotNetLVErrors.Success;

         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            IntPtr pTypeInfoIntPtr = new IntPtr((void *)pTypeInfo);
            m_runtime.FreeTypeInfo(pTypeInfoIntPtr);
            }
         catch (System.Exception e)
            {
            // There is no errStrOut here, so a failure returns the DNError's code directly,
            // without a message.
            dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNGetIUnknownForObject(int objectId, IUnknown** ppIUnknown,
                  LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            ObjectId objId = new ObjectId (objectId);

            // The IUnknown pointer from the runtime is written out as returned.
            IntPtr retVal = m_runtime.GetIUnknownForObject(objId);

            *ppIUnknown = (IUnknown *) retVal.ToPointer();
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNGetObjectForIUnknown(IUnknown * pIUnknown, int * pObjectId,
         LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            IntPtr pIUnknownIntPtr = new IntPtr((void *)pIUnknown);
            // Works in the reverse direction: the COM pointer is wrapped as an object handle for
            // native code.
            ObjectId retVal = m_runtime.GetObjectForIUnknown(pIUnknownIntPtr);

            *pObjectId = retVal.ToNative();
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      /// <summary>
      /// In-process helper for the invoke and creation entries. It returns the converted object
      /// itself rather than a handle, and it lets exceptions reach the caller's try block.
      /// </summary>
      unsafe void DNConvertToDNType([In]void * pLvData, [In]IlvTypeDescriptor * td,
                  Type type, ref object pDNData)
         {
         IntPtr pDataAsIntPtr; 
         IntPtr tdIntPtr;

         tdIntPtr = new IntPtr((void *)td);
         pDataAsIntPtr = new IntPtr(pLvData);
         
         pDNData = m_runtime.ConvertToDNTypeNew(pDataAsIntPtr, tdIntPtr, type);
         }

      unsafe int DNConvertToDNType([In]void * pLvData, [In]IlvTypeDescriptor * td,
                  LVAssembly * lvAssembly,
                  [In]char * typeName, int * pDNData, LStr *** errStrOut) 
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            Type type = null;
            // A null typeName skips type resolution, so the runtime receives a null target type.
            if (typeName != null)
               type = GetType(lvAssembly, new String (typeName));

            IntPtr pDataAsIntPtr; 
            IntPtr tdIntPtr;

            tdIntPtr = new IntPtr((void *)td);
            pDataAsIntPtr = new IntPtr(pLvData);
            
            // Unlike the helper above, this entry returns a handle for the new object through
            // *pDNData.
            ObjectId objId = m_runtime.ConvertToDNType(pDataAsIntPtr, tdIntPtr, type);

            *pDNData = objId.ToNative();
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      /// <summary>
      /// Helper that writes an object back into a native buffer. A null object is skipped, leaving
      /// the buffer as it was.
      /// </summary>
      unsafe void DNConvertToLVType(object pDNDataObject, [In]void * pLvData, 
         [In]IlvTypeDescriptor * td)
         {
         if (pDNDataObject == null)
            return;

         IntPtr pDataAsIntPtr; 
         IntPtr tdIntPtr;

         tdIntPtr = new IntPtr((void *)td);
         pDataAsIntPtr = new IntPtr(pLvData);
         
         m_runtime.ConvertToLVTypeNew(pDNDataObject, pDataAsIntPtr, tdIntPtr);
         }

      unsafe int DNConvertToLVType(int * pDNDataObject, 
         [In]void * pLvData, [In]IlvTypeDescriptor * td, int bFreeData, LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            // A null handle pointer is a successful no-op.
            if (pDNDataObject != null)
               {
               // Marshal Our Iface Pointer
               ObjectId objectId = new ObjectId(*((int *)pDNDataObject));
               bool destroyBool = (bFreeData != 0);

               IntPtr pDataIntPtr;

               IntPtr tdIntPtr = new IntPtr((void *)td);
               pDataIntPtr = new IntPtr(pLvData);

               // objectId is passed by ref and written back afterwards, so the caller ends up
               // holding whatever handle the runtime leaves. A nonzero bFreeData becomes the
               // destroy flag.
               m_runtime.ConvertToLVType(ref objectId, 
                  pDataIntPtr, tdIntPtr, destroyBool);

               *pDNDataObject = objectId.ToNative();
               }
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

            return rt;
         }

      // Test Capablities
      unsafe int DNIsDownCastOK(int objectId, LVAssembly * lvAssembly,
         [In]char * typeName, int * isOK, LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            Type type = GetType(lvAssembly, new String (typeName));
            // *isOK becomes 1 when the runtime accepts the object as the given type and 0
            // otherwise. It is written only on success.
            ObjectId objId = new ObjectId (objectId);

            *isOK = m_runtime.IsDownCastOK(objId, type) ? 1 : 0;
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNCloseInstance(int instance, int removeObjFromSyncInvokeTable)
         {
         // Handle 0 stands for no object, so closing it succeeds without involving the runtime.
         if (instance == 0)
            return (int) eDotNetLVErrors.Success;

         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            ObjectId id = new ObjectId (instance);
            m_runtime.FreeInstance(id, removeObjFromSyncInvokeTable);
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            // This entry has no errStrOut parameter, so ExtractErrorMsg is given null in its
            // place.
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, null);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      // License Context Management
      unsafe int DNCreateLicenseContext([In, Out]int * licenseContext,
         int usageMode, LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            // usageMode is cast to LicenseUsageMode, where 0 is Runtime and 1 is Designtime.
            LVLicenseContext lvLicenseContext = new LVLicenseContext((LicenseUsageMode)usageMode);
            ObjectId licenseContextId = new ObjectId(lvLicenseContext);

            // The new context's handle is returned only if an output address was given.
            if (licenseContext != null)
               *licenseContext = licenseContextId.ToNative();
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNDestroyLicenseContext(int licenseContext,
         LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            // Zero is a no-op. Any other value is treated as a context handle and passed to
            // ObjectId.Finalize.
            if (licenseContext != 0)
               {
               ObjectId licenseContextId = new ObjectId(licenseContext);
               licenseContextId.Finalize();
               }
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNGetSavedLicenseKey(int licenseContext, LVAssembly * lvAssembly,
         [In] char* typeName, [In, Out] char** bstrLicenseKey, LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            // Returns success with nothing written when the context is zero, the output address is
            // null, or the handle's target is null.
            if (licenseContext != 0 && bstrLicenseKey != null)
               {
               ObjectId licenseContextId = new ObjectId(licenseContext);

               LVLicenseContext licenseContextLocal = 
                  (LVLicenseContext) licenseContextId.Target;

               if (licenseContextLocal != null)
                  {
                  Type type = GetType(lvAssembly, new String (typeName));
                  // The key is looked up by type.FullName and returned as a BSTR.
                  IntPtr key = DNObjUtils.ToBSTR(licenseContextLocal.GetSavedLicenseKey(
                     type.FullName));

                  *bstrLicenseKey = (char *)key.ToPointer();
                  }
               }
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      unsafe int DNSetSavedLicenseKey(int licenseContext, LVAssembly * lvAssembly,
         [In] char * typeName, [In] char * bstrLicenseKey, LStr *** errStrOut)
         {
         // Only the key is checked up front. A zero context or a null target still returns success
         // without storing anything.
         if (bstrLicenseKey == null)
         {
             return ((int) eDotNetLVErrors.mgeInvalidParameter);
         }

         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            if (licenseContext != 0)
               {
               ObjectId licenseContextId = new ObjectId(licenseContext);

               LVLicenseContext licenseContextLocal = 
                  (LVLicenseContext) licenseContextId.Target;

               if (licenseContextLocal != null)
                  {
                  Type type = GetType(lvAssembly, new String (typeName));

                  IntPtr bstrLicenseKeyIntPtr = new IntPtr((void *)bstrLicenseKey);
                  string s = Marshal.PtrToStringBSTR(bstrLicenseKeyIntPtr);
                  
                  // The key is stored under the Type itself, while the getter looks it up by
                  // type.FullName.
                  licenseContextLocal.SetSavedLicenseKey(
                     type, s);
                  }
               }
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      #endregion


      #endregion

      /// <summary>
      /// Domain id supplied by the native caller to Initialize; it is zero until then.
      /// </summary>
      private int m_appDomain = 0;
      /// <summary>
      /// Created in Initialize. Every entry that creates, invokes, converts or frees objects
      /// forwards to it.
      /// </summary>
      private DNRuntime m_runtime;
      /// <summary>
      /// Guards both caches; it stays null until Initialize runs.
      /// </summary>
      private Object m_objLock = null;
      private Object m_channel = null;
      /// <summary>
      /// Assembly cache. Each Assembly is stored under the name string used by GetAssembly, or
      /// under the strong name for the pointer overloads.
      /// </summary>
      private Hashtable m_AssemblyHandles = null;
      /// <summary>
      /// Type cache keyed by the assembly name concatenated with the type name.
      /// </summary>
      private Hashtable m_Types = null;

      /// <summary>
      /// One field per exported delegate. Each holds a reference for the life of this object, so
      /// the garbage collector keeps the delegate, and with it the function pointer given to native
      /// code, valid.
      /// </summary>
      private dGetCLRVersion m_dGetCLRVersion;
      private dFreeCLRVersion m_dFreeCLRVersion;
      private dListAssembliesInGAC m_dListAssembliesInGAC;
      private dListAllLoadedAssemblies m_dListAllLoadedAssemblies;
      private dGetReferencedAssemblies m_dGetReferencedAssemblies;
      private dFreeAssemblyList m_dFreeAssemblyList;
      private dFreeAssemblyInfoForDisplayList m_dFreeAssemblyInfoForDisplayList; 
      private dDiscoverAssembly m_dDiscoverAssembly; 
      private dFreeAssembly m_dFreeAssembly;
      private dLookupAssemblyName m_dLookupAssemblyName;
      private dListClassesInAssembly m_dListClassesInAssembly;
      private dFreeNamespaceArray m_dFreeNamespaceArray;
      private dGetClassInfo m_dGetClassInfo;
      private dFreeLVClassInfo m_dFreeLVClassInfo;
      private dListMethodsInClass m_dListMethodsInClass;
      private dFreeLVMethList m_dFreeLVMethList;
      private dListPropsInClass m_dListPropsInClass;
      private dFreeLVPropList m_dFreeLVPropList;
      private dListEventsInClass m_dListEventsInClass;
      private dFreeLVEventList m_dFreeLVEventList;
      private dClassInheritsFrom m_dClassInheritsFrom;
      private dGetIconForType m_dGetIconForType;
      private dGetRuntimeLicenseKey m_dGetRuntimeLicenseKey;
      private dSetRuntimeLicenseKey m_dSetRuntimeLicenseKey;
      private dCreateInstanceInDomain m_dCreateInstanceInDomain;
      private dCreateInstanceInDomainNew m_dCreateInstanceInDomainNew;
      private dInvokeMethod m_dInvokeMethod;
      private dPropNodeSetGet m_dPropNodeSetGet;
      private dRegisterEvent m_dRegisterEvent;
      private dGetTypeInfoForObject m_dGetTypeInfoForObject;
      private dFreeLVTypeInfo m_dFreeLVTypeInfo;
      private dGetIUnknownForObject m_dGetIUnknownForObject;
      private dGetObjectForIUnknown m_dGetObjectForIUnknown;
      private dConvertToDNType m_dConvertToDNType;
      private dConvertToLVType m_dConvertToLVType;
      private dIsDownCastOK m_dIsDownCastOK;
      private dCloseInstance m_dCloseInstance;
      private dCreateLicenseContext m_dCreateLicenseContext;
      private dDestroyLicenseContext m_dDestroyLicenseContext;
      private dGetSavedLicenseKey m_dGetSavedLicenseKey;
      private dSetSavedLicenseKey m_dSetSavedLicenseKey;
      private dSetAssemblyResolvePaths m_dSetAssemblyResolvePaths; 
      private dInvokeProperty m_dInvokeProperty;
      private dGetSetField m_dGetSetField;
      }
}
