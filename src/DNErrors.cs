using System;
using System.Windows.Forms;
namespace NationalInstruments.LabVIEW 
{
   // Defines a common error class for DN methods (should be internal).
   public class DNError : Exception 
   {
       // Base constructors
       public DNError() : base() { }
	
       public DNError(string message) : base(message) { }
	    
       public DNError(string message, Exception innerException) 
           : base (message, innerException) { }
       // LabVIEW Specific error codes
       // For converting data from DN to LV format
       public DNError( int errorCode ) 
           : base(String.Format("Data type conversion failure: {0}",
                  DNObjUtils.GetErrorDescription(errorCode))) 
       {
           m_errorCode = errorCode;
       }
       // For handling exceptions thrown as the result of a failed LabVIEW invocation.
       public DNError( int errorCode, Exception innerException ) 
           : base(String.Format("LabVIEW invocation failure: {0}", 
                  DNObjUtils.GetErrorDescription(errorCode)), innerException) 
       {
           this.m_errorCode = errorCode;
       }
       /// <summary>
       /// Zero when the error was built with one of the message-only constructors.
       /// </summary>
       public int ErrorCode 
       {
           get { return m_errorCode; }
       }
       int m_errorCode;
   }
}
