using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarelor.Cowbell;
using Xunit;

namespace Cowbell.Tests
{
    /// <summary>
    /// The service from a copy of the program folder, started in this process and registered with
    /// a test IRC server. In #cowbell: oper (@), voicer (+) and plain.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public FakeIrcServer Server = new FakeIrcServer();
        public string Dir;
        public CowbellService Service;

        public ServiceFixture()
        {
            // The service runs from the test's own folder, laid out as the program folder.
            Dir = Layout.Copy(Server.Port, Path.GetDirectoryName(typeof(ServiceFixture).Assembly.Location));
            Service = new CowbellService();
            typeof(CowbellService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, new object[] { new string[0] });
            Server.Accept();
            Server.Register("@Cowbell @oper +voicer plain");
        }

        /// <summary>
        /// The CowbellUtility that LoadPlugin handed to a loaded plugin.
        /// </summary>
        public CowbellUtility Utility(string pluginName)
        {
            ICowbellPlugin plugin = Service.EventValues("", "", CowbellEvents.Startup).LoadedPlugins.First(p => p.PluginName == pluginName);
            return (CowbellUtility)plugin.GetType().GetField("CBUtility", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    [CollectionDefinition("2 service in this process")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
