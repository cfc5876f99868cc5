namespace NationalInstruments.LabVIEW
{
using System;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

   public partial class CrossDomainServer
      {
      // Registers a remoting TCP channel on a free port, so that objects made in this
      // domain can be reached from others.
      void RegisterForDotNetRemoting()
         {
         TcpChannel channel = new TcpChannel(0);
         ChannelServices.RegisterChannel(channel, false);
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

      // Registers each assembly's name and path with the resolver.
      unsafe int DNSetAssemblyResolvePaths(LVAssembly** lvAssemblyArray, uint size)
         {
         int rt = (int) eDotNetLVErrors.Success;

         try
            {
            for (uint i = 0; i < size; ++i)
               {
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
