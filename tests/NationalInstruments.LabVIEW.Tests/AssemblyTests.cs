/*
 * Exercises the assembly-listing and loading entry points that Host.Setup exposes. Each one is
 * fetched as a delegate through Host.Slot and called with pointers, the way native code would call
 * it. Lists come back through out-pointers, and each test hands them to the matching free entry,
 * which is expected to null the caller's pointer. Discover wraps the discover-then-free sequence
 * that the discovery and resolve-path tests share. The last tests check the remoting channel that
 * a new domain opens, and the error text returned for a file that is not an assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using NationalInstruments.LabVIEW;
using Xunit;

namespace NationalInstruments.LabVIEW.Tests
{
    public unsafe class AssemblyTests
    {
        /// <summary>
        /// Copies each item's strongName into a managed string, NumItems of them, so assertions can
        /// search the names with ordinary collection methods.
        /// </summary>
        static string[] Names(LVAssemblyList* list)
        {
            var names = new string[list->NumItems];
            for (int i = 0; i < names.Length; i++)
                names[i] = new string(list->Items[i].strongName);
            return names;
        }

        [Fact]
        public void GacListHoldsWhatTheFolderHoldsAndFrees()
        {
            LVAssemblyList* list = null;
            // Zero means success, and the entry fills list through the pointer-to-pointer.
            Assert.Equal(0, Host.Slot<Host.ListGACFn>(Host.Setup->DNListAssembliesInGAC)(&list));
            Assert.Contains("System.Runtime.Remoting, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", Names(list));
            // The free entry takes the same pointer-to-pointer, which lets it reset the caller's
            // variable; the next assert checks that it did.
            Assert.Equal(0, Host.Slot<Host.ListGACFn>(Host.Setup->DNFreeAssemblyList)(&list));
            Assert.True(list == null);
        }

        [Fact]
        public void LoadedListSplitsEachName()
        {
            LVAssemblyInfoForDisplayList* list = null;
            Assert.Equal(0, Host.Slot<Host.ListLoadedFn>(Host.Setup->DNListAllLoadedAssemblies)(&list));
            var items = new LVAssemblyInfoForDisplay[list->NumItems];
            for (int i = 0; i < items.Length; i++)
                items[i] = list->Items[i];
            // Single fails unless exactly one loaded assembly has this name, so a duplicate load
            // would also fail the test.
            var self = items.Single(a => new string(a.Name) == "NationalInstruments.LabVIEW");
            Assert.Equal("neutral", new string(self.Culture));
            // This assembly's token is expected as the literal text "null", as it appears in a
            // display name, not as an empty field.
            Assert.Equal("null", new string(self.PublicKeyToken));
            // Compared with the running assembly's own version string, so the test follows
            // whatever version the build stamps.
            Assert.Equal(typeof(CrossDomainServer).Assembly.GetName().Version.ToString(), new string(self.Version));
            var mscorlib = items.Single(a => new string(a.Name) == "mscorlib");
            Assert.Equal("b77a5c561934e089", new string(mscorlib.PublicKeyToken));
            Assert.Equal(0, Host.Slot<Host.ListLoadedFn>(Host.Setup->DNFreeAssemblyInfoForDisplayList)(&list));
            Assert.True(list == null);
        }

        [Fact]
        public void ReferencesHoldMscorlib()
        {
            LVAssemblyList* list = null;
            Assert.Equal(0, Host.Slot<Host.ReferencedFn>(Host.Setup->DNGetReferencedAssemblies)(
                Host.Asm(typeof(CrossDomainServer).Assembly), &list));
            Assert.Contains(Names(list), n => n.StartsWith("mscorlib, "));
            // The free result is not asserted here; the list is only released.
            Host.Slot<Host.ListGACFn>(Host.Setup->DNFreeAssemblyList)(&list);
        }

        static int Discover(string name, string path, out string loadedPath)
        {
            LVAssembly found;
            // Starts at -1, so a call that never writes the flag cannot pass the callers' checks
            // for 0 or 1.
            int isDifferent = -1;
            Assert.Equal(0, Host.Slot<Host.DiscoverFn>(Host.Setup->DNDiscoverAssembly)(Host.Asm(name, path), &found, &isDifferent));
            loadedPath = new string(found.codebase);
            Assert.Equal(0, Host.Slot<Host.FreeAssemblyFn>(Host.Setup->DNFreeAssembly)(&found));
            // Freeing is expected to clear both string pointers in place, not just release what
            // they point to.
            Assert.True(found.strongName == null && found.codebase == null);
            return isDifferent;
        }

        [Fact]
        public void DiscoveryTellsWhetherAnotherAssemblyLoaded()
        {
            string path = Host.Compile("Versioned", "2.0.0.0");
            string loaded;
            Assert.Equal(1, Discover("Versioned, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", path, out loaded));
            Assert.Equal(path, loaded);
            Assert.Equal(0, Discover("Versioned, Version=2.0.0.0, Culture=neutral, PublicKeyToken=null", path, out loaded));
        }

        [Fact]
        public void ResolvePathsLoadAssembliesByName()
        {
            // From the setup, at Initialize
            string loaded;
            // Passing no path leaves the lookup to the registered resolve paths, and the returned
            // codebase shows which file answered.
            Assert.Equal(0, Discover(Host.SetupLibName, null, out loaded));
            Assert.EndsWith("SetupLib.dll", loaded);

            // Through the slot
            string name = "SlotLib, Version=1.2.0.0, Culture=neutral, PublicKeyToken=null";
            LVAssembly* array = Host.Asm(name, Host.Compile("SlotLib", "1.2.0.0"));
            // Registers one name-to-path pair. The pointer-to-array and the count of 1 match the
            // single LVAssembly built above, after which a pathless discovery finds SlotLib.
            Assert.Equal(0, Host.Slot<Host.ResolvePathsFn>(Host.Setup->DNSetAssemblyResolvePaths)(&array, 1));
            Assert.Equal(0, Discover(name, null, out loaded));
            Assert.EndsWith("SlotLib.dll", loaded);

            // The domain's resolver answers this assembly's own name with it, whatever the culture's casing
            // rules (here the probing path holds a copy, so the runtime does not ask it).
            var self = typeof(CrossDomainServer).Assembly;
            // GetMethod with no binding flags finds only public methods, and the resolver is
            // static, so Invoke gets a null target and a null sender.
            var resolver = self.GetType("NationalInstruments.LabVIEW.CompInfoAssemblyResolver").GetMethod("Resolver");
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("tr-TR");
            try
            {
                Assert.Same(self, resolver.Invoke(null, new object[] { null, new ResolveEventArgs("NationalInstruments.LabVIEW, Version=9.0.0.0") }));
            }
            finally
            {
                // Restored in finally so the changed culture cannot leak into later tests on this
                // thread.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void NewDomainListensOnARemotingChannel()
        {
            Assert.Equal((uint)newCLRTypes.kNiNetNewCLRDomain, Host.Setup->bIsNewCLR);
            // Single asserts that exactly one TCP channel is registered; its first URI gives the
            // port it listens on.
            var channel = ChannelServices.RegisteredChannels.OfType<TcpChannel>().Single();
            var uri = new Uri(((ChannelDataStore)channel.ChannelData).ChannelUris[0]);
            // It listens on this machine's loopback only, not on every interface.
            var listener = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Single(e => e.Port == uri.Port);
            Assert.True(IPAddress.IsLoopback(listener.Address), listener.ToString());
            using (var client = new TcpClient())
            {
                // Connecting over the loopback address shows the listener accepts clients, not
                // just that the port is bound.
                client.Connect("127.0.0.1", uri.Port);
                Assert.True(client.Connected);
            }
        }

        [Fact]
        public void LookupNameOfAFileThatIsNoAssemblyReturnsItsError()
        {
            string path = Path.GetTempFileName();
            // Text content gives a file that exists but has no valid image header.
            File.WriteAllText(path, "not an assembly");
            char* fullName = null;
            LStr** err = null;
            // Expects a nonzero return, with the exception type named in the error handle.
            int rt = Host.Slot<Host.LookupNameFn>(Host.Setup->DNLookupAssemblyName)(Host.Str(path), &fullName, &err);
            Assert.NotEqual(0, rt);
            Assert.Contains("BadImageFormatException", Host.TakeString(err));

            // The same out-variables are reused for a valid assembly; a zero return fills fullName
            // with the assembly's display name.
            Assert.Equal(0, Host.Slot<Host.LookupNameFn>(Host.Setup->DNLookupAssemblyName)(
                Host.Str(typeof(CrossDomainServer).Assembly.Location), &fullName, &err));
            Assert.Equal(typeof(CrossDomainServer).Assembly.FullName, new string(fullName));
        }
    }
}
