using System;
using System.Reflection;
using System.ComponentModel;
namespace NationalInstruments.LabVIEW
{
    public sealed partial class DNReflect
    {
        public static unsafe void ListNameSpaces(Assembly a, int flags, LVAssemblyInfo* p) { throw new NotImplementedException(); }
        public static unsafe void FreeNamespaceArray(LVNamespaceInfo** p, int n) { throw new NotImplementedException(); }
        public static unsafe void GetClassInfoForType(Type t, LVClassInfo* p) { throw new NotImplementedException(); }
        public static unsafe void FreeClassInfo(LVClassInfo* p) { throw new NotImplementedException(); }
        public static unsafe void ListMethodsInClass(Type t, LVMethList** p, bool b) { throw new NotImplementedException(); }
        public static unsafe void FreeMethodList(LVMethList* p) { throw new NotImplementedException(); }
        private static unsafe void AddMethod(LVMethList* p, string name, Type r, ParameterInfo[] ps, int flags) { throw new NotImplementedException(); }
        private static bool IsGeneric(MethodBase m) { throw new NotImplementedException(); }
        public static unsafe void ListPropsInClass(Type t, LVPropList** p) { throw new NotImplementedException(); }
        public static unsafe void FreePropertyList(LVPropList* p) { throw new NotImplementedException(); }
        public static unsafe void ListEventsInClass(Type t, LVEventList** p) { throw new NotImplementedException(); }
        public static unsafe void FreeEventList(LVEventList* p) { throw new NotImplementedException(); }
    }
    public sealed partial class DNObjUtils
    {
        public static unsafe void FillTypeInfo(Type t, LVTypeInfo* p) { throw new NotImplementedException(); }
        public static unsafe void FreeLVEnumInfo(LVEnumInfo* p) { throw new NotImplementedException(); }
    }
    public partial class CrossDomainServer
    {
        unsafe int DNPropNodeSetGet(int objectId, int invokeType, byte** LVData, int* isRead, int* isFieldArr, int numProplists, int* listCount, char** wcharArr, IlvTypeDescriptor** tdrArr, LStr*** errStrOut) { throw new NotImplementedException(); }
    }
    partial class LVConvert
    {
        public unsafe object ConvertToObject(void* d, IlvTypeDescriptor* td, Type t) { throw new NotImplementedException(); }
        public unsafe void ConvertToLVType(object o, void* d, IlvTypeDescriptor* td) { throw new NotImplementedException(); }
        public unsafe void ConvertToLVType(ref ObjectId o, void* d, IlvTypeDescriptor* td, int freeData) { throw new NotImplementedException(); }
    }
    sealed partial class DNRuntime
    {
        public void CreateInstance(bool d, Type t, int[] f, ref ObjectId[] p, ref ObjectId i, LVLicenseContext c) { throw new NotImplementedException(); }
        public void CreateInstance(bool d, Type t, int[] f, object[] p, ref ObjectId i, LVLicenseContext c) { throw new NotImplementedException(); }
        public void InvokeMethod(int it, Type t, object o, string m, Type[] ts, int[] f, object[] p, IntPtr td) { throw new NotImplementedException(); }
        unsafe bool ShouldAddToSyncInvokeTable(IlvTypeDescriptor* td) { throw new NotImplementedException(); }
    }
}
