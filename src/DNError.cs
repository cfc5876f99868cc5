namespace NationalInstruments.LabVIEW
{
	using System;
	using System.Windows.Forms;
	using System.Reflection.Emit;
	using System.Text;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Runtime.Serialization;

	/// <summary>
	/// Holds an exception's text as plain strings, and its inner exceptions as a chain of carriers,
	/// one per level. Nothing of the exception object itself is kept, so the carrier stays
	/// serializable whatever the exception's type.
	/// </summary>
	[Serializable]
	public sealed class ExceptionCarrier
	{
		/// <summary>
		/// Construct an exception-carrier from an exception
		/// </summary>
		/// <param name="innerException">Constructs an exception carrier from a .NET exception</param>
		public ExceptionCarrier (System.Exception innerException)
		{
			// innerException must not be null, since its members are read directly.
			m_message = innerException.Message;
			m_memberName = null;
			m_source = innerException.Source;
			m_stackTrace = innerException.StackTrace;
			m_type = innerException.GetType().ToString();
			m_helpLink = innerException.HelpLink;
			m_innerException = null;
			// TargetSite is null for an exception that was never thrown, and MemberName then stays
			// null.
			if (innerException.TargetSite != null) 
				m_memberName = innerException.TargetSite.Name;

			// Each nested level gets its own carrier, so the chain here is as deep as the
			// exception's.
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
				// Gives type and message for every level, but no stack traces. Each inner level
				// goes on a new line, e.g. "A: x\n\tInner Exception: B: y".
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
			// Unlike DetailedMessage, this includes each level's stack trace. A null trace leaves
			// an empty line.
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

	/// <summary>
	/// A .NET error with a numeric code for LabVIEW. The base message is always ".NET Exception",
	/// while Message returns the text given here.
	/// </summary>
	[Serializable]
	public sealed class DNError: ApplicationException
	{
		/// <summary>
		/// Reads back the three fields that GetObjectData writes. The key names must match on both
		/// sides.
		/// </summary>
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
			// Without a message, Message is "" rather than null. Only deserialized data can make
			// it null.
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
			// Constructors without an explicit code use 1172.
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
			// Hides the base ".NET Exception" text.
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

		/// <summary>
		/// Adds the code, the message and the carrier chain to the base exception's data. The keys
		/// must stay in step with the serialization constructor.
		/// </summary>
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
			// Example: "DNError: Method T.M not found (1058). " followed by the inner carrier's
			// ToString.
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
			// Reflection can nest TargetInvocationExceptions. Each one is peeled off until one has
			// no inner exception.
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
			// A null errStrOut means only the code is wanted.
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
}  // namespace LabVIEW
