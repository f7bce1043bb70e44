using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
// Services run by cbc in their own process need port 2999, which the service in this process
// keeps once started, so their collection runs first.
[assembly: TestCollectionOrderer("Cowbell.Tests.ByName", "Cowbell.Tests")]

namespace Cowbell.Tests
{
    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// A copy of the built program folder (bin/ at the root), its config.xml pointed at a test server.
    /// </summary>
    public static class Layout
    {
        public static string Root
        {
            get
            {
                string dir = Path.GetDirectoryName(typeof(Layout).Assembly.Location);
                while (!File.Exists(Path.Combine(dir, "Cowbell.slnx"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <param name="dst">A new folder if null; the files there already are kept, Data and Plugins made anew.</param>
        public static string Copy(int ircPort, string dst = null)
        {
            string src = Path.Combine(Root, "bin");
            dst = dst ?? Path.Combine(Path.GetTempPath(), "cowbell-" + Guid.NewGuid().ToString("N"));
            foreach (string sub in new[] { "Data", "Plugins", "Inbox" })
            {
                if (Directory.Exists(Path.Combine(dst, sub))) Directory.Delete(Path.Combine(dst, sub), true);
            }
            foreach (string f in Directory.GetFiles(src, "*.*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(src.Length + 1);
                if (rel.EndsWith(".log") || rel.EndsWith(".lock") || rel.StartsWith("Inbox") || rel.StartsWith("Pending") || (rel.StartsWith("Data") && !rel.EndsWith(".cds"))) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dst, rel)));
                if (!File.Exists(Path.Combine(dst, rel)) || rel == "config.xml") File.Copy(f, Path.Combine(dst, rel), true);
            }
            string config = Path.Combine(dst, "config.xml");
            File.WriteAllText(config, File.ReadAllText(config).Replace("<port>6667</port>", "<port>" + ircPort + "</port>"));
            return dst;
        }

        /// <summary>
        /// Runs cbc's own Main from a layout and returns what it printed.
        /// </summary>
        public static string Cbc(string dir, params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assembly.LoadFile(Path.Combine(dir, "cbc.exe")).EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }

    /// <summary>
    /// A TcpListener on loopback playing the IRC server, and the users in it.
    /// </summary>
    public class FakeIrcServer : IDisposable
    {
        private TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        private BlockingCollection<string> Lines;
        private StreamWriter Writer;
        private TcpClient Client;
        private int Syncs = 0;

        public FakeIrcServer()
        {
            Listener.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)Listener.LocalEndpoint).Port; }
        }

        public void Accept(int seconds = 20)
        {
            Task<TcpClient> accept = Listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(seconds * 1000), "the client did not connect");
            Client = accept.Result;
            Lines = new BlockingCollection<string>();
            StreamReader reader = new StreamReader(Client.GetStream());
            Writer = new StreamWriter(Client.GetStream());
            BlockingCollection<string> lines = Lines;
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) lines.Add(line);
                }
                catch (IOException) { }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        public void Send(string line)
        {
            Writer.Write(line + "\r\n");
            Writer.Flush();
        }

        /// <summary>
        /// Waits for a line from the client that holds the text, skipping the lines before it.
        /// </summary>
        public string Expect(string text, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            string line;
            List<string> seen = new List<string>();
            while (Lines.TryTake(out line, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (line.Contains(text)) return line;
                seen.Add(line);
            }
            throw new Xunit.Sdk.XunitException("Expected a line with \"" + text + "\"; got:\n" + string.Join("\n", seen));
        }

        /// <summary>
        /// Returns once the client has handled every line sent before, and drops what it sent.
        /// </summary>
        public void Sync()
        {
            string token = "sync" + (++Syncs);
            Send("PING :" + token);
            Expect("PONG :" + token);
        }

        /// <summary>
        /// Plays the server's side of registration, then joins the bot to #cowbell with NAMES.
        /// </summary>
        public void Register(string names)
        {
            Expect("USER ");
            Send(":irc.test 001 Cowbell :Welcome");
            Expect("JOIN #cowbell");
            Send(":Cowbell!c@127.0.0.1 JOIN :#cowbell");
            Send(":irc.test 353 Cowbell = #cowbell :" + names);
            Send(":irc.test 366 Cowbell #cowbell :End of NAMES list");
            Sync();
        }

        public void Say(string nick, string target, string text)
        {
            Send(":" + nick + "!" + nick + "@127.0.0.1 PRIVMSG " + target + " :" + text);
        }

        public void Drop()
        {
            Client.Close();
        }

        public void Dispose()
        {
            if (Client != null) Client.Close();
            Listener.Stop();
        }
    }
}
