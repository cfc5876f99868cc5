/*
 * Copies reflection data about assemblies, methods, constructors and parameters into unmanaged
 * structures for the C side, and releases those structures again. Each fill method writes its
 * string fields with DNObjUtils.ToUnicodeString. On an exception it calls the matching Free method
 * and rethrows, so partial allocations are released before the error reaches the caller. The Free
 * methods release every non-null field and set it to null, so calling them twice is harmless.
 * GetMethodsOrConstrsInClass collects public methods or constructors and hands each to AddMethod.
 * The GetParameterInfo overloads build allocated LVParamInfo records with direction and copy
 * flags.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.InteropServices;
namespace NationalInstruments.LabVIEW
{
    // Methods in this class are invoked directly from the C side without having 
    // to make method calls on an instance object
    public sealed partial class DNReflect
    {
        // Fills the given pAssembly structure with the name and location of the assembly.
        public static unsafe 
        void GetAssembly(Assembly assembly, LVAssembly* pAssembly) 
        {
            // A null structure pointer is a silent no-op. The structure's fields must be null or
            // owned strings on entry, because the failure path frees every non-null field.
            if (pAssembly == null) return;
            try 
            {
                // If the second conversion throws, the string already stored here is released by
                // the catch below.
                pAssembly->strongName = DNObjUtils.ToUnicodeString(assembly.FullName);
                pAssembly->codebase   = DNObjUtils.ToUnicodeString(DNObjUtils.GetAssemblyPath(assembly));
            }
            catch (Exception) 
            { 
                // Releases only the fields set so far. The bare throw then rethrows the original
                // exception with its stack trace.
                FreeAssembly(pAssembly);
                throw;
           }
            
       }
       public static unsafe 
        void GetAssembly(AssemblyName assemblyName, LVAssembly* pAssembly) 
        {
            if (pAssembly == null) return;
            try 
            {
                pAssembly->strongName = DNObjUtils.ToUnicodeString(assemblyName.FullName);
                // Because this field stays null, a later FreeAssembly skips it and frees only
                // strongName.
                pAssembly->codebase   = null; // the assemblyName does not have a CodeBase
            }
            catch (Exception) 
            {
                 
                FreeAssembly(pAssembly);
                throw;
            }
            
        }
        
        // Frees all fields of the given pAssembly structure.
        public static unsafe 
        void FreeAssembly(LVAssembly* pAssembly) 
        {
            // Each field is nulled after it is freed, so a repeated call, or a call after a failed
            // fill, never frees the same string twice.
            if (pAssembly != null) 
            {
                char* hName = pAssembly->strongName;
                if (hName != null) 
                {
                    DNObjUtils.FreeUnicodeString(hName);
                    pAssembly->strongName = null;
                }
                
                char* hPath = pAssembly->codebase;
                if (hPath != null) 
                {
                    DNObjUtils.FreeUnicodeString(hPath);
                    pAssembly->codebase = null;
                }
             }
        }
        // Gets detailed information about a given assembly.
        public static unsafe 
        void GetAssemblyInfoForDisplay(Assembly assembly, LVAssemblyInfoForDisplay* pAssembly) 
        {
            String name =  null;
            String culture = null;
            String publicKeyToken = null;
            String version =  null;

            // Both pointers must be non-null, otherwise nothing is written and no error is raised.
            if ( (assembly != null) && (pAssembly != null) ) 
            {
                try
                {
                // ParseAssemblyName fills the four strings through ref parameters from the full
                // display name. Any it does not set stay null and are passed to ToUnicodeString as
                // null.
                DNObjUtils.ParseAssemblyName(assembly.FullName,ref name, ref culture, ref publicKeyToken, ref version);
                pAssembly->Name                 = DNObjUtils.ToUnicodeString(name);
                pAssembly->Culture              = DNObjUtils.ToUnicodeString(culture);
                pAssembly->PublicKeyToken       = DNObjUtils.ToUnicodeString(publicKeyToken);
                pAssembly->Version              = DNObjUtils.ToUnicodeString(version);

                pAssembly->RuntimeVersion       = DNObjUtils.ToUnicodeString(assembly.ImageRuntimeVersion);
                pAssembly->CodeBase             = DNObjUtils.ToUnicodeString(assembly.CodeBase);
                } 
                catch (Exception) 
                {
                    // Frees all six fields through their null checks. Fields not reached before
                    // the exception are skipped, provided they entered as null.
                    FreeAssemblyInfoForDisplay(pAssembly);
                    throw;
                }
            }
        }
        
        public static unsafe 
        void FreeAssemblyInfoForDisplay(LVAssemblyInfoForDisplay* pAssemblyInfo) 
        {
            // Six separately allocated strings are released, each only when non-null and then
            // nulled, matching the six fields written by GetAssemblyInfoForDisplay.
            if (pAssemblyInfo != null) 
            {
                char* hName = pAssemblyInfo->Name;
                if (hName != null) 
                {
                    DNObjUtils.FreeUnicodeString(hName);
                    pAssemblyInfo->Name = null;
                }
                char* hCodeBase = pAssemblyInfo->CodeBase;
                if (hCodeBase != null) 
                {
                    DNObjUtils.FreeUnicodeString(hCodeBase);
                    pAssemblyInfo->CodeBase = null;
                }
                char* hRuntimeVersion = pAssemblyInfo->RuntimeVersion;
                if (hRuntimeVersion != null) 
                {
                    DNObjUtils.FreeUnicodeString(hRuntimeVersion);
                    pAssemblyInfo->RuntimeVersion = null;
                }
                char* hCulture = pAssemblyInfo->Culture;
                if (hCulture != null)
                {
                    DNObjUtils.FreeUnicodeString(hCulture);
                    pAssemblyInfo->Culture = null;
                }
                char* hPublicKeyToken = pAssemblyInfo->PublicKeyToken;
                if (hPublicKeyToken != null)
                {
                    DNObjUtils.FreeUnicodeString(hPublicKeyToken);
                    pAssemblyInfo->PublicKeyToken = null;
                }
                char* hVersion = pAssemblyInfo->Version;
                if (hVersion != null)
                {
                    DNObjUtils.FreeUnicodeString(hVersion);
                    pAssemblyInfo->Version = null;
                }
            }
        }
        
        // Frees the references held by the given type info.
        public static unsafe 
        void FreeTypeInfo(LVTypeInfo* pTypeInfo) 
        {
            // Delegates to the shared DNObjUtils routine so both this static entry point and the
            // runtime instance free type info the same way.
            DNObjUtils.FreeTypeInfo(pTypeInfo);
        }

      
        /// <summary>
        /// bLoadMeths selects the listing: true lists methods of the type, false lists its
        /// constructors. pMethList receives a newly allocated pointer array and a count that starts
        /// at zero.
        /// </summary>
        public static unsafe
            void GetMethodsOrConstrsInClass(Type type, LVMethList* pMethList, [MarshalAs(UnmanagedType.U1)]  bool bLoadMeths)
        {
            MethodInfo method;
            MethodInfo[] meths;
            ConstructorInfo constr;
            ConstructorInfo[] constrs = null;
            meths = null;
            ArrayList arListMethodsWithIndexParameters = new ArrayList();
            // The generic filter is applied only when the runtime exposes
            // MethodBase.IsGenericMethodDefinition. If the property is missing, the lookup field
            // is null and no member is skipped as generic.
            bool isGenericCheck = true;
            if (m_IsGenericMethodDefinitionInfo == null)
                isGenericCheck = false;
            uint nNoOfItems;
            if (bLoadMeths)
            {
                // For an interface, Type.GetMethods returns only the members it declares itself.
                // To include inherited members, the method walks the interface and all its base
                // interfaces, keeping one copy of each method and property.
                if (type.IsInterface)
                {
                    ArrayList cBaseClasses = new ArrayList();
                    // The interface itself is placed first, so its own members come before
                    // inherited ones.
                    cBaseClasses.Add(type);
                    GetBaseClasses(type, cBaseClasses);
                    ArrayList arList = new ArrayList();
                    ArrayList moreProperties = new ArrayList();
                    for (int counter = 0; counter < cBaseClasses.Count; counter++)
                    {
                        Type currentType = (Type)cBaseClasses[counter];
                        MethodInfo[] moreMethods = currentType.GetMethods();
                        for (int i = 0; i < moreMethods.Length; i++)
                        {
                            if (! arList.Contains(moreMethods[i]))
                                arList.Add(moreMethods[i]);
                        }
                        PropertyInfo[] moreProps = currentType.GetProperties();
                        for (int i = 0; i < moreProps.Length; i++)
                        {
                            if (! moreProperties.Contains(moreProps[i]))
                                moreProperties.Add(moreProps[i]);
                        }
                    }
                    meths = (MethodInfo[])arList.ToArray(typeof(MethodInfo));
                    nNoOfItems = (uint)meths.Length;
                    PropertyInfo[] properties = (PropertyInfo[])moreProperties.ToArray(typeof(PropertyInfo));
                    int propertyCount = properties.Length;
                    for (int propertyIterator = 0; propertyIterator < propertyCount; ++propertyIterator) 
                    {
                        PropertyInfo property = properties[propertyIterator];

                        // Indexed properties are recorded so their get_ and set_ accessors pass
                        // the special-name filter below. For example, an indexer this[int]
                        // contributes get_Item and set_Item, while an ordinary Count property's
                        // get_Count is still excluded.
                        if (property.GetIndexParameters().Length > 0)
                        {
                            MethodInfo methodForThisProperty;
                            methodForThisProperty = property.GetGetMethod();
                            if (null != methodForThisProperty)
                                arListMethodsWithIndexParameters.Add(methodForThisProperty);
                            methodForThisProperty = property.GetSetMethod();
                            if (null != methodForThisProperty)
                                arListMethodsWithIndexParameters.Add(methodForThisProperty);
                        }
                    }
                }
                else
                {
                    meths = type.GetMethods();
                    nNoOfItems = (uint)meths.Length;
                    PropertyInfo[] properties = type.GetProperties();
                    int propertyCount = properties.Length;
                    for (int propertyIterator = 0; propertyIterator < propertyCount; ++propertyIterator) 
                    {
                        PropertyInfo property = properties[propertyIterator];
                        if (property.GetIndexParameters().Length > 0)
                        {
                            MethodInfo methodForThisProperty;
                            methodForThisProperty = property.GetGetMethod();
                            if (null != methodForThisProperty)
                                arListMethodsWithIndexParameters.Add(methodForThisProperty);
                            methodForThisProperty = property.GetSetMethod();
                            if (null != methodForThisProperty)
                                arListMethodsWithIndexParameters.Add(methodForThisProperty);
                        }
                    }
                }
            }
            else
            {
                // Only public constructors come back here. Value types report no parameterless
                // constructor, which is handled by the extra slot below.
                constrs = type.GetConstructors();
                nNoOfItems = (uint)constrs.Length;
            }
            // The count restarts at zero before AddMethod adds entries.
            pMethList->nItems = 0;
            // Constructor listings for value types get one extra slot for the implicit default
            // constructor, added first with a null parameter list. For example, a struct with two
            // public constructors gets 3 slots.
            if (! bLoadMeths && type.IsValueType)
            {
                pMethList->pMList = DNObjUtils.Malloc((nNoOfItems + 1) * (uint)sizeof(void*));
                AddMethod(pMethList, type.Name, type, null, 0);
            }
            else
                pMethList->pMList = DNObjUtils.Malloc(nNoOfItems * (uint)sizeof(void*));
            for ( int i = 0; i < nNoOfItems; i = i + 1 )
            {
                if (bLoadMeths)
                {
                    method = meths[i];
                    //Do not consider Protected/Private also
                    if (method.IsPublic && !method.IsConstructor &&
                        (!method.IsSpecialName || arListMethodsWithIndexParameters.IndexOf(method) >= 0))
                    {
                        if (isGenericCheck)
                        {
                            if (IsGeneric(method))
                                continue;
                        }
                        // Static and instance methods differ only in the flags argument passed to
                        // AddMethod.
                        AddMethod(pMethList, method.Name, method.ReturnType, method.GetParameters(), method.IsStatic ? 8 : 0);
                    }
                }
                else
                {
                    constr = constrs[i];
                    //Do not consider Protected/Private also
                    if (constr.IsPublic)
                    {
                        if (isGenericCheck)
                        {
                            if (IsGeneric(constr))
                                continue;
                        }
                        // Every constructor entry uses the type's own name and the type as its
                        // return type.
                        AddMethod(pMethList, type.Name, type, constr.GetParameters(), constr.IsStatic ? 8 : 0);
                    }
                }
            }
        }
        
        // Gets the base classes and interfaces of a given type.
        private static void GetBaseClasses(Type myType, ArrayList collection)
        {
            // Walks the BaseType chain first, then every interface, recursing into each one.
            // Interfaces are added only if not already present, while base classes are added
            // unchecked. For an interface type BaseType is null, so only interfaces are gathered.
            // For example, starting from IList it adds ICollection and IEnumerable.
            if(myType==null)
                return;
            Type type = myType.BaseType;
            if(type != null)
            {
                collection.Add(type);
                GetBaseClasses(type, collection);
            }
            
            Type[] interfaces = myType.GetInterfaces();  
            for(int i=0; i < interfaces.Length; i++)
            {
                if(!collection.Contains(interfaces[i]))
                {
                    collection.Add(interfaces[i]);
                }
                GetBaseClasses(interfaces[i], collection);
            }
        }
        
        // Return the full name of a type recursively calling itself if the type is nested
        private static void GetNestedType(Type declaringType, ref string nestedTypeName) 
        {
            // Prepends each enclosing type's name with a "+" separator, moving outward while the
            // current type is itself nested. For Inner inside Mid inside Outer, starting with
            // "Inner" and Mid, the result is "Mid+Inner" and then "Outer+Mid+Inner". The loop
            // stops because Outer is not nested. No namespace is added.
            if (declaringType != null)
            {
                do 
                {
                    nestedTypeName = declaringType.Name + "+" + nestedTypeName;
                    if ((declaringType.MemberType & MemberTypes.NestedType) == 0) 
                        break;
                    declaringType = declaringType.DeclaringType;
                } while (declaringType != null);
            }
        }

        // Creates a LVParamInfo structure given this info as parameters.
        private static unsafe 
        LVParamInfo* GetParameterInfo(string parameterName, Type parameterType, int parameterFlags) 
        {
            // Calloc zeroes the record, so fields not set here start as null or zero before
            // FillTypeInfo writes the Type member in place. The caller owns the returned
            // allocation.
            LVParamInfo* pParamInfo = (LVParamInfo*)DNObjUtils.Calloc((uint)sizeof(LVParamInfo));
            pParamInfo->Name = DNObjUtils.ToUnicodeString(parameterName);
            pParamInfo->Flags = parameterFlags;
            DNObjUtils.FillTypeInfo(parameterType, &(pParamInfo->Type));
            return pParamInfo;
        }

        // Creates a LVParamInfo structure given a ParameterInfo object.
        private static unsafe 
        LVParamInfo* GetParameterInfo(ParameterInfo parameterInfo) 
        {
            // These bit values combine with OR into the Flags field of the record.
            const int LVPARAM_IS_OUT       = 0x00000002;      // IsOut
			const int LVPARAM_IS_IN        = 0x00000001;      // IsIn
			const int LVPARAM_IS_LCID      = 0x00000004;      // IsLcid
			const int LVPARAM_IS_OPTIONAL  = 0x00000010;      // IsOptional
			const int LVPARAM_IS_COPY      = 0x00000020;      // Propagate modifications
			
            string parameterName = parameterInfo.Name;
            // Unnamed parameters are named from their zero-based position, for example "p0" for
            // the first.
            if (parameterName == null || parameterName.Length == 0)
            {
                parameterName = "p" + parameterInfo.Position.ToString();
            }
            Type parameterType = parameterInfo.ParameterType;
            int flags = 0;
            // A by-ref parameter marked only [Out] gets OUT, and one marked [In] gets IN. A plain
            // ref with neither attribute falls through to IN|OUT, which is 0x3. Non-by-ref
            // parameters are always IN.
            if (parameterType.IsByRef) 
            {
                if (parameterInfo.IsOut)
                    flags = LVPARAM_IS_OUT;
                if (parameterInfo.IsIn)
                    flags |= LVPARAM_IS_IN;
                if (flags == 0)
                    flags = (LVPARAM_IS_OUT|LVPARAM_IS_IN);
            }
            else
                flags = LVPARAM_IS_IN;

            // The copy flag goes only to input-only reference types, other than String, for which
            // LVConvert.CreatesCopy reports true. Such a by-value parameter ends up as 0x21.
            if ((flags & LVPARAM_IS_OUT) != LVPARAM_IS_OUT       &&    // no outputs and 
                !parameterType.IsValueType                       &&    // not a value type 
                (LVConvert.CreatesCopy(parameterType))           &&    
                !parameterType.Equals(typeof(String))) 
            {                  // and not a System.String 
                flags |= LVPARAM_IS_COPY;                               // can propagate changes
            }
            
            if (parameterInfo.IsLcid)
                flags |= LVPARAM_IS_LCID;
            
            // An optional by-value string parameter ends with IN|OPTIONAL, which is 0x11, since
            // String is excluded from the copy flag.
            if (parameterInfo.IsOptional)
                flags |= LVPARAM_IS_OPTIONAL;
            return GetParameterInfo(parameterName, parameterType, flags);
        }
        /// <summary>
        /// Both properties are looked up by name rather than referenced directly, so each field is
        /// null when the running Type or MethodBase has no such public instance property.
        /// </summary>
        private static PropertyInfo m_IsGenericTypeDefinitionInfo = typeof(Type).GetProperty("IsGenericTypeDefinition", BindingFlags.Public | BindingFlags.Instance);
        private static PropertyInfo m_IsGenericMethodDefinitionInfo = typeof(MethodBase).GetProperty("IsGenericMethodDefinition", BindingFlags.Public | BindingFlags.Instance);
    }
}
