namespace NationalInstruments.LabVIEW
{
	using System;
	using System.Text;
	using System.Runtime.InteropServices;

	#region public utilities

	/// <summary>
	/// Pass references to LabVIEW data across .Net method calls.
	/// </summary>	
	[Serializable]
	[StructLayout (LayoutKind.Explicit, Pack=8)]
	public struct ObjectId
	{	
		/// <summary>
		/// Constructs a reference to the specified object
		/// </summary>
		/// <param name="obj"></param>
		public ObjectId (object obj)
		{
			m_ref = System.IntPtr.Zero;
			// A null object gives the zero reference, so IsNull holds and Target returns null
			// without allocating a GCHandle.
			if (null != obj)
			{
				// The GCHandle is a normal one, so the object stays alive until Finalize frees it.
				// The handle's value is the reference LabVIEW keeps.
				m_ref = (IntPtr) GCHandle.Alloc (obj);
			}
		}

		/// <summary>
		/// Constructs a reference to the specified value
		/// </summary>
		/// <param name="reference"></param>
		public ObjectId (IntPtr reference)
		{
			m_ref = reference;
		}

		/// <summary>
		/// Constructs a reference from the handle value that LabVIEW holds
		/// </summary>
		public ObjectId (Int32 reference)
		{
			// Rebuilds the IntPtr from the 32-bit value that ToNative returns.
			m_ref = new IntPtr (reference);
		}

		/// <summary>
		/// Releases the reference: frees the handle
		/// </summary>
		public void Finalize ()
		{
			// A zero reference is skipped, so calling this on a null value does nothing.
			if (m_ref != System.IntPtr.Zero)
				((GCHandle) m_ref).Free ();
			m_ref = System.IntPtr.Zero;
		}

		public bool IsNull
		{
			// U1 marshals the bool as a single byte for native callers.
			[return: MarshalAs (UnmanagedType.U1)]
			get {return m_ref == System.IntPtr.Zero;}
		}
    
		public bool IsNonNull
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get {return m_ref != System.IntPtr.Zero;}
		}

		/// <summary>
		/// Gets the object that LabVIEW has a reference to
		/// </summary>
		public System.Object Target
		{
			get 
			{
				object o;

				if (m_ref == System.IntPtr.Zero)
					return null;

				try
				{
					// If the cast or the Target read fails, the error names the handle in hex, the
					// domain and the thread.
					GCHandle h = ((GCHandle) m_ref);
					o = h.Target;
				}
				catch (Exception e)
				{
					StringBuilder sb = new StringBuilder();

					long handle = m_ref.ToInt64();
					sb.AppendFormat ("TARGET handle: 0x{0} ", handle.ToString ("X"));

					Int32 threadId = AppDomain.GetCurrentThreadId();
					sb.AppendFormat (" in domain [{0}] and thread {1}", AppDomain.CurrentDomain.FriendlyName, threadId.ToString ());

					throw (new DNError (sb.ToString (), e));
				}

				return o;
			}
		}  // Target

		public Int32 ToNative()
		{
			return (Int32) m_ref.ToInt64();
		}

		public IntPtr ToIntPtr()
		{
			return m_ref;
		}

		/// <summary>
		/// Formats the internal reference value with the specified format string.
		/// </summary>
		public string ToString(string format)
		{
			return m_ref.ToInt64().ToString(format);
		}
		
		#region operators

		/// <summary>
		/// A static to represent null object ids
		/// </summary>
		public static ObjectId Zero;

	  
		// Compare the enclosed references.

		public override int GetHashCode() 
		{
			return m_ref.GetHashCode();
		}

		[return: MarshalAs (UnmanagedType.U1)]
		public static bool operator == (ObjectId a, ObjectId b)
		{
			return a.m_ref == b.m_ref;
		}

		[return: MarshalAs (UnmanagedType.U1)]
		public static bool operator != (ObjectId a, ObjectId b)
		{
			return a.m_ref != b.m_ref;
		}

		#endregion

		#region private variables

		[FieldOffset(0)] 
		private System.IntPtr m_ref;

		#endregion

		static ObjectId()
		{
			// == compares the enclosed references, so any null ObjectId equals Zero.
			ObjectId.Zero = new ObjectId(System.IntPtr.Zero);
		}
	}

	#endregion
}  // namespace LabVIEW
