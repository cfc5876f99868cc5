namespace NationalInstruments.LabVIEW
{
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

   public partial class CrossDomainServer
      {
      // Registers a remoting TCP channel on a free port of this machine's loopback, so that
      // objects made in this domain can be reached from others here, and not from the network.
      void RegisterForDotNetRemoting()
         {
         IDictionary properties = new Hashtable();
         properties["port"] = 0;
         properties["bindTo"] = "127.0.0.1";
         TcpChannel channel = new TcpChannel(properties, null, null);
         ChannelServices.RegisterChannel(channel, false);
         // The channel is kept in a field so it stays referenced for the life of the server.
         m_channel = channel;
         }

      // Assembly Discovery
      unsafe int DNDiscoverAssembly(LVAssembly * lvAssemblyIn, LVAssembly * lvAssemblyOut, int * pIsDifferentAssembly)
         {
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            Assembly assembly = GetAssembly(lvAssemblyIn);
            DNReflect.GetAssembly(assembly, lvAssemblyOut);

            *pIsDifferentAssembly = 
               (String.Compare(assembly.FullName, new String(lvAssemblyIn->strongName), true) != 0) ? 1 : 0;
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      // A LabVIEW property node on one object: for each item, follows its dotted names, then
      // reads or writes the last one. wcharArr holds the object's type (name, assembly name,
      // assembly path), then each item's names, each with its type (name, type name, assembly
      // name, assembly path); isFieldArr has one flag per name.
      unsafe int DNPropNodeSetGet(int objectId, int invokeType, byte** LVData,
         int* isRead, int* isFieldArr, int numProplists, int* listCount, char** wcharArr,
         IlvTypeDescriptor** tdrArr, LStr *** errStrOut)
         {
         int rt = (int) eDotNetLVErrors.Success;
         DNError dnErr = null;

         try
            {
            Type objectType = GetType(new String (wcharArr[0]), new String (wcharArr[1]), new String (wcharArr[2]));
            object theObject = (new ObjectId (objectId)).Target;
            char** propArr = wcharArr + 3;

            for (int item = 0; item < numProplists; ++item)
               {
               Type invokingType = objectType;
               object invokingObject = theObject;
               int itemInvokeType = invokeType;
               // Each name takes four entries in wcharArr: name, type name, assembly name and
               // assembly path. An item "A.B.C" therefore spans 12 entries, last points at the
               // ninth, and the next item starts right after it. Every item needs at least one
               // name.
               int nNames = listCount[item];

               if (nNames > 1)
                  {
                  // The item's descriptor is for its last name; the names before it have none.
                  IlvTypeDescriptor** dottedTds = stackalloc IlvTypeDescriptor*[nNames - 1];
                  GetDottedProp(ref invokingType, ref invokingObject, nNames - 1, propArr,
                     invokeType, isFieldArr, dottedTds);
                  // invokeType applies only to the first lookup. After the dotted walk, the last
                  // name is looked up on the object reached as a plain invoke.
                  itemInvokeType = 0;
                  }

               char** last = propArr + 4 * (nNames - 1);
               String name = new String (last[0]);
               Type propType = GetType(new String (last[1]), new String (last[2]), new String (last[3]));
               bool read = (isRead[item] != 0);
               object value = null;

               // A write converts LabVIEW's data before the access, and a read converts back after
               // it. DNConvertToLVType leaves LabVIEW's data unchanged when the value read is
               // null.
               if (!read)
                  DNConvertToDNType(LVData[item], tdrArr[item], propType, ref value);

               if (isFieldArr[nNames - 1] != 0)
                  m_runtime.GetSetField(itemInvokeType, invokingType, invokingObject, name, read, ref value);
               else
                  m_runtime.InvokeProperty(itemInvokeType, invokingType, invokingObject, name, 
                     propType, read, ref value, new IntPtr(tdrArr[item]));

               if (read)
                  DNConvertToLVType(value, LVData[item], tdrArr[item]);

               propArr = last + 4;
               // There is one field flag per name, so advancing by nNames keeps isFieldArr aligned
               // with the next item.
               isFieldArr += nNames;
               }
            }
         catch (System.Exception e)
            {
            dnErr = DNError.DNErrorFromException(e);
            
            if (dnErr != null)
               rt = DNError.ExtractErrorMsg(dnErr, errStrOut);
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }

      // Registers each assembly's name and path with the resolver.
      unsafe int DNSetAssemblyResolvePaths(LVAssembly** lvAssemblyArray, uint size)
         {
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            for (uint i = 0; i < size; ++i)
               {
               // *lvAssemblyArray points at contiguous LVAssembly structs, and size 0 registers
               // nothing. An exception stops the loop, and entries registered before it stay
               // registered.
               LVAssembly * assembly = (*lvAssemblyArray) + i;
               CompInfoAssemblyResolver.RegisterAssemblyPath(new String(assembly->strongName), 
                  new String(assembly->codebase));
               }
            }
         catch (System.Exception e)
            {
            DNError dnErr = DNError.DNErrorFromException(e); 
            if (dnErr != null)
               rt = dnErr.ErrorCode;
            else
               rt = (int)eDotNetLVErrors.kDotNetLoadDispatchFailure;
            }

         return rt;
         }
      }
}
