/*
 * Builds C-memory lists describing assemblies and frees them again: those in the global assembly
 * cache, those an assembly references, and the non-dynamic ones loaded in the current domain. Each
 * builder zero-allocates the list and its item array, then fills entries one by one through
 * GetAssembly or GetAssemblyInfoForDisplay. NumItems is raised after each entry. If an exception
 * occurs, the matching Free routine releases the entries filled so far, and the exception is
 * rethrown.
 */
using System;
using System.Text;
using System.Reflection;
using System.Collections;
namespace NationalInstruments.LabVIEW
{
    // The assembly lists handed to LabVIEW: C memory, freed by the matching Free calls.
    public sealed partial class DNReflect
    {
        // Lists the assemblies in the global assembly cache.
        public static unsafe LVAssemblyList* ListGACAssemblies()
        {
            ArrayList names = new ArrayList();
            IAssemblyEnum assemblyEnum = GlobalAssemblyCache.GetAssemblyEnumerator();
            IAssemblyName assemblyName = null;
            // GetNextAssembly returns 0 while there is another entry and reuses assemblyName
            // across calls; any other result ends the loop.
            while (assemblyEnum.GetNextAssembly(IntPtr.Zero, ref assemblyName, 0) == 0)
            {
                // size is reset on each pass because GetDisplayName writes back through it. An
                // assembly whose GetDisplayName returns non-zero is skipped and adds no entry.
                int size = 1024;
                StringBuilder displayName = new StringBuilder(size);
                if (assemblyName.GetDisplayName(displayName, ref size, (int)AssemblyNameDisplayFlags.DISPLAY_NAME) == 0)
                    names.Add(new AssemblyName(displayName.ToString()));
            }
            return NewAssemblyList((AssemblyName[])names.ToArray(typeof(AssemblyName)));
        }

        // Lists the assemblies that the given assembly references.
        public static unsafe LVAssemblyList* GetReferencedAssemblies(Assembly assembly)
        {
            return NewAssemblyList(assembly.GetReferencedAssemblies());
        }

        private static unsafe LVAssemblyList* NewAssemblyList(AssemblyName[] names)
        {
            // Calloc zeroes the list, so NumItems stays 0 and Items null until they are set. This
            // keeps the catch below from walking entries that were never filled.
            LVAssemblyList* pList = (LVAssemblyList*)DNObjUtils.Calloc((uint)sizeof(LVAssemblyList));
            try
            {
                pList->Items = (LVAssembly*)DNObjUtils.Calloc((uint)(names.Length * sizeof(LVAssembly)));
                for (int i = 0; i < names.Length; i++)
                {
                    GetAssembly(names[i], &pList->Items[i]);
                    // Because the count is raised after each GetAssembly call, it covers only
                    // entries whose call returned.
                    pList->NumItems = i + 1;
                }
            }
            catch (Exception)
            {
                // Frees what was built and nulls pList, then rethrows, so the caller gets the
                // exception and no list.
                FreeAssemblyList(&pList);
                throw;
            }
            return pList;
        }

        // Frees every entry of the list, then the list.
        public static unsafe void FreeAssemblyList(LVAssemblyList** ppList)
        {
            // The loop frees the entries, then the item array, then the list. *ppList is nulled at
            // the end, so a second call with the same pointer stops at the null check.
            LVAssemblyList* pList = *ppList;
            if (pList == null) return;
            for (int i = 0; i < pList->NumItems; i++)
                FreeAssembly(&pList->Items[i]);
            DNObjUtils.Free(pList->Items);
            DNObjUtils.Free(pList);
            *ppList = null;
        }

        // Lists the assemblies loaded in the current domain (those with a file behind them).
        public static unsafe LVAssemblyInfoForDisplayList* ListAllLoadedAssemblies()
        {
            ArrayList assemblies = new ArrayList();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (!assembly.IsDynamic)
                    assemblies.Add(assembly);

            LVAssemblyInfoForDisplayList* pList = (LVAssemblyInfoForDisplayList*)DNObjUtils.Calloc((uint)sizeof(LVAssemblyInfoForDisplayList));
            try
            {
                pList->Items = (LVAssemblyInfoForDisplay*)DNObjUtils.Calloc((uint)(assemblies.Count * sizeof(LVAssemblyInfoForDisplay)));
                for (int i = 0; i < assemblies.Count; i++)
                {
                    GetAssemblyInfoForDisplay((Assembly)assemblies[i], &pList->Items[i]);
                    pList->NumItems = i + 1;
                }
            }
            catch (Exception)
            {
                FreeAssemblyInfoForDisplayList(&pList);
                throw;
            }
            return pList;
        }

        /// <summary>
        /// Same order and null handling as FreeAssemblyList: counted entries, then the item array,
        /// then the list, and the caller's pointer is nulled.
        /// </summary>
        public static unsafe void FreeAssemblyInfoForDisplayList(LVAssemblyInfoForDisplayList** ppList)
        {
            LVAssemblyInfoForDisplayList* pList = *ppList;
            if (pList == null) return;
            for (int i = 0; i < pList->NumItems; i++)
                FreeAssemblyInfoForDisplay(&pList->Items[i]);
            DNObjUtils.Free(pList->Items);
            DNObjUtils.Free(pList);
            *ppList = null;
        }
    }
}
