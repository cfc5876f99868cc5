namespace NationalInstruments.LabVIEW
{
	using System;
	using System.Windows.Forms;
	using System.Reflection.Emit;
	using System.Text;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Runtime.Serialization;

	[Serializable]
	public sealed class ExceptionCarrier
	{
		/// <summary>
		/// Construct an exception-carrier from an exception
		/// </summary>
		/// <param name="innerException">Constructs an exception carrier from a .NET exception</param>
		public ExceptionCarrier (System.Exception innerException)
		{
			m_message = innerException.Message;
			m_memberName = null;
			m_source = innerException.Source;
			m_stackTrace = innerException.StackTrace;
			m_type = innerException.GetType().ToString();
			m_helpLink = innerException.HelpLink;
			m_innerException = null;
			if (innerException.TargetSite != null) 
				m_memberName = innerException.TargetSite.Name;

			if (innerException.InnerException != null)
				m_innerException = new ExceptionCarrier (innerException.InnerException);
		}

		/// <summary>
		/// Construct an empty exception-carrier
		/// </summary>
		public ExceptionCarrier ()
		{
			m_message = null;
			m_memberName = null;
			m_source = null;
			m_stackTrace = null;
			m_type = null;
			m_helpLink = null;
			m_innerException = null;
		}

		/// <summary>
		/// The message string for the .NET exception
		/// </summary>
		public string Message
		{
			get {return m_message;} 
		}

		/// <summary>
		/// A more detailed error message
		/// </summary>
		public string DetailedMessage
		{
			get 
			{
				StringBuilder builder = new StringBuilder (1024);

				builder.Append (m_type);
				builder.Append (": ");

				if (m_message != null)
					builder.Append (m_message);
				else
					builder.Append ("<no msg>");

				if (m_innerException != null)
				{
					builder.Append ("\n");
					builder.Append ("\tInner Exception: ");
					builder.Append (m_innerException.DetailedMessage);
				}

				return builder.ToString();
			}
		}

		/// <summary>
		/// The name of the .NET member that the exception originated with
		/// </summary>
		public string MemberName
		{
			get {return this.m_memberName;} 
		}

		/// <summary>
		/// The name of the .NET source component that the exception originated with
		/// </summary>
		public string Source
		{
			get {return m_source;} 
		}

		/// <summary>
		/// The stacktrace at which this .Net exception occurred
		/// </summary>
		public string StackTrace
		{
			get {return m_stackTrace;} 
		}

		/// <summary>
		/// The type of this .Net exception
		/// </summary>
		public string Type
		{
			get {return m_type;} 
		}

		/// <summary>
		/// The help link for this .Net exception
		/// </summary>
		public string HelpLink
		{
			get {return m_helpLink;} 
		}

		/// <summary>
		/// Does this .Net exception have an inner exception?
		/// </summary>
		public bool HasInnerException
		{
			[return: MarshalAs(UnmanagedType.U1)] 
			get {return m_innerException != null;} 
		}

		/// <summary>
		/// The inner .Net exception
		/// </summary>
		public ExceptionCarrier InnerException
		{
			get {return m_innerException;} 
		}

		/// <summary>
		/// A detailed description of the exception
		/// </summary>
		public sealed override string ToString() {
			StringBuilder builder = new StringBuilder (1024);

			builder.Append (m_type);
			builder.Append (": ");

			if (m_message != null)
				builder.Append (m_message);
			else
				builder.Append ("<no msg>");
		
			builder.Append ("\n");
			builder.Append (m_stackTrace);
			builder.Append ("\n");

			if (m_innerException != null)
			{
				builder.Append ("\tInner Exception: ");
				builder.Append (m_innerException.ToString());
			}

			return builder.ToString();
		}

		#region private variables

		string m_message;
		string m_memberName;
		string m_source;
		string m_stackTrace;
		string m_type;
		string m_helpLink;
		ExceptionCarrier m_innerException;

		#endregion
	}

	[Serializable]
	public sealed class DNError: ApplicationException
	{
		public DNError (SerializationInfo info, StreamingContext context) : base (info, context)
		{
			m_err = info.GetInt32 ("m_err");
			m_message = info.GetString ("m_message");
			m_innerException = (ExceptionCarrier) info.GetValue ("m_innerException", typeof(ExceptionCarrier));
	
		}

		/// <summary>
		/// Construct a DN error object from a DNError code, message and inner .NET exception
		/// </summary>
		public DNError (Int32 err, string errMsg, System.Exception inner) : base (".NET Exception")
		{
			m_err = err;
			m_message = errMsg;
			m_innerException = new ExceptionCarrier (inner);
		}

		/// <summary>
		/// Construct a DN error object from a DN error code and a message
		/// </summary>
		public DNError (Int32 err, string errMsg): base (".NET Exception")
		{
			m_err = err;
			m_message = errMsg;
			m_innerException = null;
		}

		/// <summary>
		/// Construct a DN error object from a DN error code and an inner .NET exception
		/// </summary>
		public DNError (Int32 err, System.Exception inner): base (".NET Exception")
		{
			m_err = err;
			m_message = "";
			m_innerException = new ExceptionCarrier (inner);
		}

		/// <summary>
		/// Construct a DN error object from a DN error code
		/// </summary>
		public DNError (Int32 err): base (".NET Exception")
		{
			m_err = err;
			m_message = "";
			m_innerException = null;
		}

		/// <summary>
		/// Construct a DN error object with a message 
		/// </summary>
		public DNError (string errMsg, System.Exception inner): base (".NET Exception")
		{
			m_err = 1172;
			m_message = errMsg;
			m_innerException = new ExceptionCarrier (inner);
		}

		/// <summary>
		/// Construct a DN error object with an inner.NET exception
		/// </summary>
		public DNError (System.Exception inner): base (".NET Exception")
		{
			m_err = 1172;
			m_message = "";
			m_innerException = new ExceptionCarrier (inner);
		}

		/// <summary>
		/// Constructs an empty DN error 
		/// </summary>
		public DNError (): base (".NET Exception")
		{
			m_err = 1172;
			m_message = "";
			m_innerException = null;
		}

		/// <summary>
		/// A description of the error
		/// </summary>
		public sealed override string Message
		{
			get {return m_message;}
		}

		/// <summary>
		/// The numeric error-code describing the error
		/// </summary>
		public Int32 ErrorCode
		{
			get {return m_err;}
		}

		/// <summary>
		/// Is there an inner .NET error associated with this DN error?
		/// </summary>
		public bool HasInnerException
		{
			[return: MarshalAs(UnmanagedType.U1)] 
			get {return m_innerException != null;} 
		}

		/// <summary>
		/// The .Net exception that caused this DN Exception 
		/// </summary>
		public ExceptionCarrier InnerException
		{
			get {return m_innerException;} 
		}

		public sealed override void GetObjectData (SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData (info, context);
			info.AddValue ("m_err", m_err);
			info.AddValue ("m_message", m_message);
			info.AddValue ("m_innerException", m_innerException, typeof(ExceptionCarrier));
		}

		/// <summary>
		/// Overriden ToString, returning the complete error message
		/// </summary>
		public sealed override string ToString()
		{
			string msg = Message;

			StringBuilder sb = new StringBuilder (1024);

			sb.Append ("DNError: ");
			if (msg != null)
				sb.Append (msg);
			else
				sb.Append ("<no msg>");
			
			sb.Append (" (");
			sb.Append (ErrorCode);
			sb.Append ("). ");

			if (InnerException != null)
				sb.Append (InnerException.ToString ());

			return sb.ToString ();
		}

		/// <summary>
		/// The DN error for any exception: a DN error as itself, a TargetInvocationException
		/// by its inner exception, anything else wrapped with its message
		/// </summary>
		public static DNError DNErrorFromException (System.Exception e)
		{
			while (e is System.Reflection.TargetInvocationException && e.InnerException != null)
				e = e.InnerException;

			DNError dnErr = e as DNError;
			if (dnErr == null)
				dnErr = new DNError (e.Message, e);
			return dnErr;
		}

		/// <summary>
		/// Puts the error's text into a LabVIEW string handle at *errStrOut (when given)
		/// and returns the error's code
		/// </summary>
		public static unsafe Int32 ExtractErrorMsg (DNError dnErr, LStr*** errStrOut)
		{
			if (errStrOut != null)
				LVConvert.ToLStrHandle (dnErr.ToString (), errStrOut);
			return dnErr.ErrorCode;
		}

		#region private variables

		private Int32 m_err;
		private string m_message;
		private ExceptionCarrier m_innerException;
	
		#endregion
	}  // class DNError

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
			if (null != obj)
			{
				IntPtr temp = (IntPtr) GCHandle.Alloc (obj);
				m_ref = temp;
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
			m_ref = new IntPtr (reference);
		}

		/// <summary>
		/// Releases the reference: frees the handle
		/// </summary>
		public void Finalize ()
		{
			if (m_ref != System.IntPtr.Zero)
				((GCHandle) m_ref).Free ();
			m_ref = System.IntPtr.Zero;
		}

		public bool IsNull
		{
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
					GCHandle h = ((GCHandle) m_ref);
					o = h.Target;
				}
				catch (Exception temp)
				{
					StringBuilder sb = new StringBuilder();

					long handle = ((IntPtr) m_ref).ToInt64();
					sb.AppendFormat ("TARGET handle: 0x{0} ", handle.ToString ("X"));

					Int32 threadId = AppDomain.GetCurrentThreadId();
					sb.AppendFormat (" in domain [{0}] and thread {1}", AppDomain.CurrentDomain.FriendlyName, threadId.ToString ());

					throw (new DNError (sb.ToString (), temp));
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
			Int64 l = m_ref.ToInt64();
			return l.ToString(format);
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
			ObjectId o = new ObjectId(System.IntPtr.Zero);

			ObjectId.Zero = o;
		}
	}

	#endregion
}  // namespace LabVIEW
