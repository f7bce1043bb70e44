using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Brarelor.Cowbell;
using Xunit;

namespace Cowbell.Tests
{
    /// <summary>
    /// The service, started in this process from the test's folder laid out as the program folder,
    /// registered with a test IRC server and reaching the web services stand-in through http_proxy.
    /// In #cowbell: oper (@), voicer, bob and carol (+), and plain. A private message waits for zed.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string PrivateMessagesID = "{38553A7F-32B1-4076-82E1-28618131BD31}";
        public FakeIrcServer Server = new FakeIrcServer();
        public string Dir;
        public CowbellService Service;
        private Process WebServices;

        public ServiceFixture()
        {
            Dir = Layout.Copy(Server.Port, Path.GetDirectoryName(typeof(ServiceFixture).Assembly.Location));
            CowbellStorageManager pms = new CowbellStorageManager(PrivateMessagesID, Path.Combine(Dir, "Data"));
            DataTable dt = pms.GetSchema("private_messages");
            dt.Rows.Add(0, "zed", "yan", "#cowbell", "hello zed", DateTime.Now, 0, 0);
            pms.SaveRecords("private_messages", dt);

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string stub = Path.Combine(Layout.Root, "stubs", "WebServices", "bin", "Debug", "net48", "WebServices.exe");
            WebServices = Process.Start(new ProcessStartInfo("mono", "\"" + stub + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            WebServices.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);

            Service = new CowbellService();
            typeof(CowbellService).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, new object[] { new string[0] });
            Server.Accept();
            Server.Register("@Cowbell @oper +voicer +bob +carol plain");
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
            WebServices.Kill();
            Server.Dispose();
        }
    }

    [CollectionDefinition("2 service in this process")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
