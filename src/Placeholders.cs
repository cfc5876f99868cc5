using System;
using System.Reflection;
using System.ComponentModel;
namespace NationalInstruments.LabVIEW
{
    public sealed partial class DNReflect
    {
    }
    public sealed partial class DNObjUtils
    {
    }
    public partial class CrossDomainServer
    {
        unsafe int DNPropNodeSetGet(int objectId, int invokeType, byte** LVData, int* isRead, int* isFieldArr, int numProplists, int* listCount, char** wcharArr, IlvTypeDescriptor** tdrArr, LStr*** errStrOut) { throw new NotImplementedException(); }
    }
    sealed partial class DNRuntime
    {
        public void CreateInstance(bool d, Type t, int[] f, ref ObjectId[] p, ref ObjectId i, LVLicenseContext c) { throw new NotImplementedException(); }
        public void CreateInstance(bool d, Type t, int[] f, object[] p, ref ObjectId i, LVLicenseContext c) { throw new NotImplementedException(); }
        public void InvokeMethod(int it, Type t, object o, string m, Type[] ts, int[] f, object[] p, IntPtr td) { throw new NotImplementedException(); }
    }
}
