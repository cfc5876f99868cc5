/*
 * Describes an assembly's public types and their members to LabVIEW as C structures. These cover
 * namespaces with their classes, a class's name, base and kind flags, and lists of methods,
 * properties, fields and events with their type and parameter information. The builders zero their
 * memory and raise a count field just before or just after filling each entry. The paired Free
 * routine therefore walks only counted entries and finds unfilled pointers still null. Type names
 * come from GetTypeName and GetNestedType, and kind bits from GetClassFlags.
 */
using System;
using System.Reflection;
using System.Collections;
namespace NationalInstruments.LabVIEW
{
    // Class browsing: namespaces and classes, class info, methods, properties and events,
    // handed to LabVIEW as C memory that the matching Free calls release.
    public sealed partial class DNReflect
    {
        /// <summary>
        /// Instance and Static together return both kinds of public member. FlattenHierarchy adds
        /// public static members inherited from base classes, which Static alone would leave out.
        /// </summary>
        private const BindingFlags BF_PUBLIC_MEMBERS = 
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        // The type's name as LabVIEW asks for it: the namespace, then nested types as Outer+Inner.
        internal static string GetTypeName(Type type)
        {
            // For System.Text.StringBuilder this yields "System.Text.StringBuilder"; a type in the
            // global namespace gets no leading dot.
            string name = type.Name;
            GetNestedType(type.DeclaringType, ref name);
            if (type.Namespace != null && type.Namespace.Length > 0)
                name = type.Namespace + "." + name;
            return name;
        }

        // What kind of type it is, as eClassFlags.
        internal static int GetClassFlags(Type type)
        {
            // Exactly one of kInterface, kValueType or kClass is chosen first, and the remaining
            // bits are added on top.
            eClassFlags flags;
            if (type.IsInterface)
                flags = eClassFlags.kInterface;
            else if (type.IsValueType)
                flags = eClassFlags.kValueType;
            else
                flags = eClassFlags.kClass;

            // An enum is a value type, so it ends as kValueType | kEnum. A delegate type is a
            // class, giving kClass | kDelegate.
            if (type.IsEnum)
                flags |= eClassFlags.kEnum;
            if (typeof(Delegate).IsAssignableFrom(type))
                flags |= eClassFlags.kDelegate;
            // Interfaces also report IsAbstract, so they are excluded here to keep kAbstract for
            // non-interface types.
            if (type.IsAbstract && !type.IsInterface)
                flags |= eClassFlags.kAbstract;
            if (type.IsNested)
                flags |= eClassFlags.kNested;
            return (int)flags;
        }

        // Lists the assembly's public types by namespace, namespaces and classes sorted; only the
        // types that carry every bit of flags (0 keeps all).
        public static unsafe void ListNameSpaces(Assembly assembly, int flags, LVAssemblyInfo* pAsmInfo)
        {
            ArrayList namespaces = new ArrayList();
            foreach (Type type in assembly.GetExportedTypes())
            {
                int classFlags = GetClassFlags(type);
                // A type is kept only if it has every requested bit: flags = kEnum keeps enums,
                // kClass | kNested keeps nested classes, and 0 keeps everything.
                if ((classFlags & flags) != flags)
                    continue;

                string className = type.Name;
                // Built like GetTypeName's result but without the namespace prefix, since the
                // namespace is stored once per LVNamespaceInfo.
                GetNestedType(type.DeclaringType, ref className);
                MyClassInfo classInfo = new MyClassInfo(className, classFlags);
                NSpaceInfo nspaceInfo = new NSpaceInfo(type.Namespace == null ? "" : type.Namespace, classInfo);
                // IndexOf compares through NSpaceInfo's Equals. A type whose namespace was already
                // seen is appended to that entry instead of creating a new one.
                int index = namespaces.IndexOf(nspaceInfo);
                if (index < 0)
                    namespaces.Add(nspaceInfo);
                else
                    ((NSpaceInfo)namespaces[index]).Append(classInfo);
            }
            // This sort, and the class sort below, use the IComparable implementations of
            // NSpaceInfo and MyClassInfo.
            namespaces.Sort();

            // The count starts at 0, so the catch walks no entries if the allocation below fails.
            pAsmInfo->NumNamespaces = 0;
            pAsmInfo->Namespaces = (LVNamespaceInfo*)DNObjUtils.Calloc((uint)(namespaces.Count * sizeof(LVNamespaceInfo)));
            try
            {
                for (int i = 0; i < namespaces.Count; i++)
                {
                    NSpaceInfo nspaceInfo = (NSpaceInfo)namespaces[i];
                    LVNamespaceInfo* pNamespace = &pAsmInfo->Namespaces[i];
                    // The count is raised before this namespace's strings and arrays are
                    // allocated. Zeroed fields, plus NumClasses raised after each class, let
                    // FreeNamespaceArray release a half-filled entry.
                    pAsmInfo->NumNamespaces = i + 1;
                    ArrayList classes = nspaceInfo.ClassInformationList;
                    classes.Sort();

                    pNamespace->Name = DNObjUtils.ToUnicodeString(nspaceInfo.NameSpace);
                    pNamespace->ClassNames = (char**)DNObjUtils.Calloc((uint)(classes.Count * sizeof(char*)));
                    pNamespace->ClassFlags = (int*)DNObjUtils.Calloc((uint)(classes.Count * sizeof(int)));
                    for (int j = 0; j < classes.Count; j++)
                    {
                        pNamespace->ClassNames[j] = DNObjUtils.ToUnicodeString(((MyClassInfo)classes[j]).Name);
                        pNamespace->ClassFlags[j] = ((MyClassInfo)classes[j]).Flags;
                        pNamespace->NumClasses = j + 1;
                    }
                }
            }
            catch (Exception)
            {
                // Frees the partial array and nulls pAsmInfo->Namespaces before rethrowing.
                FreeNamespaceArray(&pAsmInfo->Namespaces, pAsmInfo->NumNamespaces);
                pAsmInfo->NumNamespaces = 0;
                throw;
            }
        }

        /// <summary>
        /// The array carries no count of its own, so the caller passes the number of entries to
        /// walk, such as NumNamespaces.
        /// </summary>
        public static unsafe void FreeNamespaceArray(LVNamespaceInfo** ppNamespaces, int numElems)
        {
            LVNamespaceInfo* pNamespaces = *ppNamespaces;
            if (pNamespaces == null) return;
            for (int i = 0; i < numElems; i++)
            {
                LVNamespaceInfo* pNamespace = &pNamespaces[i];
                DNObjUtils.FreeUnicodeString(pNamespace->Name);
                for (int j = 0; j < pNamespace->NumClasses; j++)
                    DNObjUtils.FreeUnicodeString(pNamespace->ClassNames[j]);
                DNObjUtils.Free(pNamespace->ClassNames);
                DNObjUtils.Free(pNamespace->ClassFlags);
            }
            DNObjUtils.Free(pNamespaces);
            *ppNamespaces = null;
        }

        /// <summary>
        /// Zeroes the struct first, so if a string conversion throws, FreeClassInfo sees null for
        /// anything not yet set. BaseName stays null for types with no base type, such as
        /// interfaces and object.
        /// </summary>
        public static unsafe void GetClassInfoForType(Type type, LVClassInfo* pClassInfo)
        {
            *pClassInfo = default(LVClassInfo);
            try
            {
                pClassInfo->Name = DNObjUtils.ToUnicodeString(GetTypeName(type));
                if (type.BaseType != null)
                    pClassInfo->BaseName = DNObjUtils.ToUnicodeString(GetTypeName(type.BaseType));
                pClassInfo->Flags = GetClassFlags(type);
            }
            catch (Exception)
            {
                FreeClassInfo(pClassInfo);
                throw;
            }
        }

        public static unsafe void FreeClassInfo(LVClassInfo* pClassInfo)
        {
            DNObjUtils.FreeUnicodeString(pClassInfo->Name);
            DNObjUtils.FreeUnicodeString(pClassInfo->BaseName);
            // Nulling the fields leaves the struct pointing at no freed strings.
            pClassInfo->Name = null;
            pClassInfo->BaseName = null;
        }

        // Lists the methods (bLoadMeths) or the constructors of the type.
        public static unsafe void ListMethodsInClass(Type type, LVMethList** ppMethList, bool bLoadMeths)
        {
            *ppMethList = (LVMethList*)DNObjUtils.Calloc((uint)sizeof(LVMethList));
            // The zeroed list is stored in *ppMethList before it is filled, so the caller holds it
            // even if filling throws.
            GetMethodsOrConstrsInClass(type, *ppMethList, bLoadMeths);
        }

        // Adds one entry to the method list (room for it is already there).
        private static unsafe void AddMethod(LVMethList* pMethList, string name, Type returnType, ParameterInfo[] parameters, int flags)
        {
            // The entry's pointer is stored and nItems raised before its fields are filled, so
            // FreeMethodList also reaches an entry whose filling failed. Calloc leaves the
            // unfilled fields null.
            LVMethInfo* pMethod = (LVMethInfo*)DNObjUtils.Calloc((uint)sizeof(LVMethInfo));
            ((LVMethInfo**)pMethList->pMList)[pMethList->nItems++] = pMethod;
            pMethod->Name = DNObjUtils.ToUnicodeString(name);
            pMethod->Flags = flags;
            DNObjUtils.FillTypeInfo(returnType, &pMethod->ReturnType);
            FillParameterList(parameters, &pMethod->Params, &pMethod->NumParams);
        }

        private static unsafe void FillParameterList(ParameterInfo[] parameters, LVParamInfo*** ppParams, int* pNumParams)
        {
            // Null parameters leave *ppParams and *pNumParams untouched, which in zeroed callers
            // means no array and a count of 0.
            if (parameters == null) return;
            *ppParams = (LVParamInfo**)DNObjUtils.Calloc((uint)(parameters.Length * sizeof(LVParamInfo*)));
            for (int i = 0; i < parameters.Length; i++)
            {
                (*ppParams)[i] = GetParameterInfo(parameters[i]);
                *pNumParams = i + 1;
            }
        }

        /// <summary>
        /// Each entry's name, type info and struct are freed first, then the pointer array itself.
        /// </summary>
        private static unsafe void FreeParameterList(LVParamInfo** pParams, int numParams)
        {
            for (int i = 0; i < numParams; i++)
            {
                DNObjUtils.FreeUnicodeString(pParams[i]->Name);
                FreeTypeInfo(&pParams[i]->Type);
                DNObjUtils.Free(pParams[i]);
            }
            DNObjUtils.Free(pParams);
        }

        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        private static bool IsGeneric(MethodBase method)
        {
            // Reads the value through the reflection member m_IsGenericMethodDefinitionInfo and
            // unboxes it. MarshalAs U1 makes the result a one-byte boolean when marshaled.
            return (bool)m_IsGenericMethodDefinitionInfo.GetValue(method, null);
        }

        public static unsafe void FreeMethodList(LVMethList* pMethList)
        {
            // pMList is read as an array of nItems entry pointers, matching what AddMethod stores.
            LVMethInfo** pMethods = (LVMethInfo**)pMethList->pMList;
            for (int i = 0; i < pMethList->nItems; i++)
            {
                DNObjUtils.FreeUnicodeString(pMethods[i]->Name);
                FreeTypeInfo(&pMethods[i]->ReturnType);
                FreeParameterList(pMethods[i]->Params, pMethods[i]->NumParams);
                DNObjUtils.Free(pMethods[i]);
            }
            DNObjUtils.Free(pMethods);
            DNObjUtils.Free(pMethList);
        }

        // The type and, for an interface, the interfaces it extends.
        private static Type[] TypeAndBaseInterfaces(Type type)
        {
            ArrayList types = new ArrayList();
            types.Add(type);
            // Reflection queries on an interface do not include members of the interfaces it
            // extends, so each extended interface is listed for separate queries. For classes,
            // inheritance and FlattenHierarchy already cover base types.
            if (type.IsInterface)
                types.AddRange(type.GetInterfaces());
            return (Type[])types.ToArray(typeof(Type));
        }

        // Lists the public properties without index parameters, then the public fields.
        public static unsafe void ListPropsInClass(Type type, LVPropList** ppPropList)
        {
            ArrayList members = new ArrayList();
            foreach (Type current in TypeAndBaseInterfaces(type))
            {
                // Properties with index parameters, such as an indexer Item[int], are not listed.
                foreach (PropertyInfo property in current.GetProperties(BF_PUBLIC_MEMBERS))
                    if (property.GetIndexParameters().Length == 0)
                        members.Add(property);
                members.AddRange(current.GetFields(BF_PUBLIC_MEMBERS));
            }

            LVPropList* pPropList = (LVPropList*)DNObjUtils.Calloc((uint)sizeof(LVPropList));
            *ppPropList = pPropList;
            pPropList->Items = (LVPropInfo*)DNObjUtils.Calloc((uint)(members.Count * sizeof(LVPropInfo)));
            for (int i = 0; i < members.Count; i++)
            {
                LVPropInfo* pProp = &pPropList->Items[i];
                // nItems is raised before the entry is filled, and Calloc keeps its name and type
                // zeroed until then.
                pPropList->nItems = i + 1;
                PropertyInfo property = members[i] as PropertyInfo;
                FieldInfo field = members[i] as FieldInfo;
                ePropFlags flags;
                if (property != null)
                {
                    // These return only public accessors, so a property with a public get and a
                    // private set gets kReadable alone.
                    MethodInfo getter = property.GetGetMethod();
                    MethodInfo setter = property.GetSetMethod();
                    flags = 0;
                    if (getter != null)
                        flags |= ePropFlags.kReadable;
                    if (setter != null)
                        flags |= ePropFlags.kWritable;
                    // GetProperties with BindingFlags.Public returns only properties with at least
                    // one public accessor, so one of the two is non-null.
                    if ((getter ?? setter).IsStatic)
                        flags |= ePropFlags.kStatic;
                    DNObjUtils.FillTypeInfo(property.PropertyType, &pProp->Type);
                }
                else
                {
                    // A field is always readable, but readonly and const fields are not writable.
                    // A const int field, which reflection reports as static, ends as kField |
                    // kReadable | kStatic.
                    flags = ePropFlags.kField | ePropFlags.kReadable;
                    if (!field.IsInitOnly && !field.IsLiteral)
                        flags |= ePropFlags.kWritable;
                    if (field.IsStatic)
                        flags |= ePropFlags.kStatic;
                    DNObjUtils.FillTypeInfo(field.FieldType, &pProp->Type);
                }
                pProp->Name = DNObjUtils.ToUnicodeString(((MemberInfo)members[i]).Name);
                pProp->Flags = (int)flags;
            }
        }

        /// <summary>
        /// For each counted entry it frees the name and type info, then the item array and the
        /// list; entries hold no parameter arrays.
        /// </summary>
        public static unsafe void FreePropertyList(LVPropList* pPropList)
        {
            for (int i = 0; i < pPropList->nItems; i++)
            {
                DNObjUtils.FreeUnicodeString(pPropList->Items[i].Name);
                FreeTypeInfo(&pPropList->Items[i].Type);
            }
            DNObjUtils.Free(pPropList->Items);
            DNObjUtils.Free(pPropList);
        }

        // Lists the public events, each with its handler type and the handler's parameters.
        public static unsafe void ListEventsInClass(Type type, LVEventList** ppEventList)
        {
            ArrayList events = new ArrayList();
            foreach (Type current in TypeAndBaseInterfaces(type))
                events.AddRange(current.GetEvents(BF_PUBLIC_MEMBERS));

            LVEventList* pEventList = (LVEventList*)DNObjUtils.Calloc((uint)sizeof(LVEventList));
            *ppEventList = pEventList;
            pEventList->Items = (LVEventInfo*)DNObjUtils.Calloc((uint)(events.Count * sizeof(LVEventInfo)));
            for (int i = 0; i < events.Count; i++)
            {
                EventInfo eventInfo = (EventInfo)events[i];
                LVEventInfo* pEvent = &pEventList->Items[i];
                pEventList->nItems = i + 1;
                pEvent->Name = DNObjUtils.ToUnicodeString(eventInfo.Name);
                DNObjUtils.FillTypeInfo(eventInfo.EventHandlerType, &pEvent->HandlerType);
                // The handler's parameters are those of its delegate's Invoke method: for
                // EventHandler these are sender and e, so NumParams is 2.
                FillParameterList(eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters(), &pEvent->Params, &pEvent->NumParams);
            }
        }

        /// <summary>
        /// Mirrors ListEventsInClass: for each counted entry it frees the name, handler type and
        /// parameter list, then the item array and the list.
        /// </summary>
        public static unsafe void FreeEventList(LVEventList* pEventList)
        {
            for (int i = 0; i < pEventList->nItems; i++)
            {
                DNObjUtils.FreeUnicodeString(pEventList->Items[i].Name);
                FreeTypeInfo(&pEventList->Items[i].HandlerType);
                FreeParameterList(pEventList->Items[i].Params, pEventList->Items[i].NumParams);
            }
            DNObjUtils.Free(pEventList->Items);
            DNObjUtils.Free(pEventList);
        }
    }
}
