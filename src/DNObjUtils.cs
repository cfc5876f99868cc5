namespace NationalInstruments.LabVIEW
{
	using System;
	using System.Windows.Forms;
	using System.Reflection;
	using System.Reflection.Emit;
	using System.Text;
	using System.Runtime.InteropServices;

	// Support utilities

	public sealed partial class DNObjUtils
	{
		/// <summary>
		/// Gives null for an empty name and for any failure. The path is registered for the name
		/// before Load is called.
		/// </summary>
		static public System.Reflection.Assembly LoadAnAssembly (string assemblyName, string assemblyPath)
		{
			System.Reflection.Assembly assem = null;

			try
			{
				if (assemblyPath == null)
					assemblyPath = "";
				else
					assemblyPath = assemblyPath.Trim();

				if (assemblyName == null)
					assemblyName = "";
				else 
					assemblyName = assemblyName.Trim();

				if (assemblyName.Length > 0)
				{
					CompInfoAssemblyResolver.RegisterAssemblyPath (assemblyName, assemblyPath);
					assem = System.Reflection.Assembly.Load (assemblyName);
				}
			}
			catch (System.Exception)
			{
				// Every exception from registering or loading ends up as a null result.
				assem = null;
			}

			return assem;
		}

		/// <summary>
		/// given an assembly, returns its path
		/// </summary>
		/// <remarks>returns null if the assembly is in the GAC</remarks>
		static public string GetAssemblyPath (Assembly assembly)
		{
			string assemblyPath = null;

			// Assemblies in the GAC and mscorlib (in any letter case) report no path.
			if (!assembly.GlobalAssemblyCache && string.Compare (assembly.GetName().Name, "mscorlib", true) != 0)
				// The CodeBase property can have the form of a URL. Since we are only dealing with files
				// we must use the EscapedCodeBase property.
				assemblyPath = assembly.EscapedCodeBase;
			
			if (assemblyPath != null)
			{
				// A code base that isn't a file, such as an http URL, also gives null. LocalPath
				// unescapes what EscapedCodeBase escaped.
				Uri assemblyUri = new Uri (assemblyPath);
				if (assemblyUri.IsFile)
					assemblyPath = assemblyUri.LocalPath;
				else
					assemblyPath = null;
			}
			
			return assemblyPath;
		}

		/// <summary>
		/// Splits a full assembly name into its name, culture, public key token and version
		/// </summary>
		static public void ParseAssemblyName (string fullName, ref string name, ref string culture,
			ref string publicKeyToken, ref string version)
		{
			AssemblyName assemblyName = new AssemblyName (fullName);
			name = assemblyName.Name;
			// An empty culture is reported as "neutral".
			culture = (assemblyName.CultureName == null || assemblyName.CultureName.Length == 0) ? "neutral" : assemblyName.CultureName;
			// Without a public key token, this is the string "null".
			publicKeyToken = BytesToHexString (assemblyName.GetPublicKeyToken ());
			version = (assemblyName.Version != null) ? assemblyName.Version.ToString () : null;
		}

		/// <summary>
		/// Whether the assembly has the given name, culture and public key token, whatever the version
		/// </summary>
		[return: MarshalAs (UnmanagedType.U1)]
		static public bool AssemblyEqualsIgnoreVersion (Assembly assembly, string assemblyName)
		{
			if (assemblyName == null)
				return false;

			// The second parse overwrites version; versions are never compared.
			string name = null, culture = null, publicKeyToken = null, version = null;
			string otherName = null, otherCulture = null, otherPublicKeyToken = null;
			ParseAssemblyName (assembly.FullName, ref name, ref culture, ref publicKeyToken, ref version);
			ParseAssemblyName (assemblyName, ref otherName, ref otherCulture, ref otherPublicKeyToken, ref version);
			// Name, culture and token are compared case-insensitively.
			return string.Compare (name, otherName, true) == 0 && string.Compare (culture, otherCulture, true) == 0 &&
				string.Compare (publicKeyToken, otherPublicKeyToken, true) == 0;
		}

		/// <summary>
		/// The type name must match FullName exactly and case-sensitively. A null typeName matches
		/// only a null FullName.
		/// </summary>
		[return: MarshalAs (UnmanagedType.U1)]
		static public bool TypeEqualsIgnoreVersion (Type full, string typeName, string assemblyName)
		{
			// Need the != instead of compare so that null!="" 
			if (typeName != full.FullName)
				return false;
			
			return AssemblyEqualsIgnoreVersion (full.Assembly, assemblyName);
		}

		/// <summary>
		/// Frees the pLVTypeInfo struct
		/// </summary>
		static public unsafe void FreeTypeInfo (LVTypeInfo* pTypeInfo)
		{
			// A null pTypeInfo is ignored. Each pointer is nulled once freed, so a second call
			// frees nothing twice.
			if (pTypeInfo != null)
			{
				LVEnumInfo* pPtr;
	
				void* freeThis = pTypeInfo->TypeName;

				if (freeThis != null)
				{
					// These fields are CoTaskMem blocks, as ToUnicodeString makes. EnumInfo
					// instead comes from the C runtime heap and goes through FreeLVEnumInfo.
					System.Runtime.InteropServices.Marshal.FreeCoTaskMem (new System.IntPtr (freeThis));
					pTypeInfo->TypeName = null;
				}
				
				freeThis = pTypeInfo->SupportData;
				if (freeThis != null)
				{
					System.Runtime.InteropServices.Marshal.FreeCoTaskMem (new System.IntPtr (freeThis));
					pTypeInfo->SupportData = null;
				}

				freeThis = (void*) pTypeInfo->AssemblyName;
				if (freeThis != null)
				{
					System.Runtime.InteropServices.Marshal.FreeCoTaskMem (new System.IntPtr (freeThis));
					pTypeInfo->AssemblyName = System.IntPtr.Zero;
				}

				freeThis = (void*) pTypeInfo->FieldInfo;
				if (freeThis != null)
				{
					System.Runtime.InteropServices.Marshal.FreeCoTaskMem (new System.IntPtr (freeThis));
					pTypeInfo->FieldInfo = System.IntPtr.Zero;
				}

				freeThis = (void*) pTypeInfo->ValueA;
				if (freeThis != null) 
				{
					System.Runtime.InteropServices.Marshal.FreeCoTaskMem (new System.IntPtr (freeThis));
					pTypeInfo->ValueA = System.IntPtr.Zero;
				}

				freeThis = (void*) pTypeInfo->ValueB;
				if (freeThis != null) 
				{
					System.Runtime.InteropServices.Marshal.FreeCoTaskMem (new System.IntPtr (freeThis));
					pTypeInfo->ValueB = System.IntPtr.Zero;
				}

				pPtr = (LVEnumInfo*)pTypeInfo->EnumInfo;


				if (pPtr != null)
				{
					FreeLVEnumInfo (pPtr);
					pTypeInfo->EnumInfo = System.IntPtr.Zero;
				}
				

			}  // if pTypeInfo != 0
		} // func

		static public String BytesToHexString(Byte[] bytes)
		{
			int i;

			// Null or empty gives "null", as for a key-less assembly name.
			if (bytes == null || bytes.Length == 0) {
			     return "null";
			}

			// Two lowercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0aff".
			StringBuilder builder = new StringBuilder (0xff);
			builder.Length = 0;

			for (i = 0; i < bytes.Length; i++)
			{
				byte curByte = bytes[i];
				builder.Append (curByte.ToString ("x2"));
			}

			return builder.ToString();
		}

		/// <summary>
		/// Frees a pointer.
		/// </summary>
		static public unsafe void Free (void* arg)
		{
			// Null is ignored.
			if (arg != null)
				Module1.free (arg);
		}
		/// <summary>
		/// C runtime blocks, freed with Free.
		/// </summary>
		static public unsafe void* Malloc (uint size)
		{
			// malloc may return null for size 0. Only a null for a nonzero size counts as out of
			// memory.
			void* p = Module1.malloc (new UIntPtr (size));
			if (p == null && size != 0)
				throw new OutOfMemoryException ();
			return p;
		}

		static public unsafe void* Calloc (uint size)
		{
			// One block of size bytes, zero-filled.
			void* p = Module1.calloc (new UIntPtr (size), new UIntPtr (1));
			if (p == null && size != 0)
				throw new OutOfMemoryException ();
			return p;
		}

		static public void HFree (System.IntPtr arg)
		{
			if (arg != System.IntPtr.Zero) {
			    System.Runtime.InteropServices.Marshal.FreeHGlobal (arg);
			}
		}

		/// <summary>
		/// Clearer method for converting strings to ansi char*.
		/// Transfers the string onto the native memory heap 
		/// using  Marshal.  Mem owned by code who gets ptr, it needs to be freed
		/// </summary>
		static public unsafe sbyte* ToAnsiString(String arg)
		{
			// Free the result with FreeAnsiString, not Free, since it is CoTaskMem.
			return (sbyte*) System.Runtime.InteropServices.Marshal.StringToCoTaskMemAnsi(arg).ToPointer ();
	}

		/// <summary>
		/// Function to match ToAnsiString which releases native pointer value
		/// </summary>
		static public unsafe void FreeAnsiString(sbyte* arg)
		{
			System.Runtime.InteropServices.Marshal.FreeCoTaskMem (new System.IntPtr((void*) arg));
		}

		/// <summary>
		/// Clearer method for converting strings to unicode char*.
		/// Transfers the string onto the native memory heap 
		/// using  Marshal.  Mem owned by code who gets ptr, it needs to be freed
		/// </summary>
		static public unsafe char* ToUnicodeString(String arg)
		{
			if (arg == null)
				return null;  // as .NET's StringToCoTaskMemUni; Mono's throws
			return (char*) System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(arg).ToPointer ();
	}

		/// <summary>
		/// Function to match ToUnicodeString which releases native pointer value
		/// </summary>
		static public unsafe void FreeUnicodeString(char* arg)
		{
			System.Runtime.InteropServices.Marshal.FreeCoTaskMem (new System.IntPtr ((void*) arg));
		}

		/// <summary>
		/// Clearer method for turning a string into a BSTR,  mem owned by code that allocated it, user is responsible for freeing
		/// </summary>
		/// <param name="arg"></param>
		/// <returns></returns>
		static public System.IntPtr ToBSTR (String arg)
		{
			// Free the result with FreeBSTR.
			return System.Runtime.InteropServices.Marshal.StringToBSTR(arg);
		}

		/// <summary>
		/// Method to free a BSTR object
		/// </summary>
		/// <param name="arg"></param>
		static public void FreeBSTR (System.IntPtr arg)
		{
			System.Runtime.InteropServices.Marshal.FreeBSTR(arg);
		}
	}  // DNObjUtils
}  // namespace LabVIEW
