/*
 * Keeps one IRC connection. Connect opens the socket, sends NICK and USER, and starts a background
 * thread whose Read loop passes each received line to Handle. Handle splits the line into prefix,
 * command and arguments and raises the matching event through Raise, so a throwing handler does
 * not end the loop. The 001 welcome ends registration: it records the nick the server assigned,
 * raises OnConnect and OnBeforeJoinChannels, then sends JOIN for each queued channel. Channels
 * follows the client's own joins, parts and kicks and is cleared when the link ends. SendRaw and
 * Log both lock on the instance, so writes from callers and from the reader thread do not
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Brarelor.IRC
{
    /// <summary>
    /// Connects to an IRC server, registers, joins channels and raises an event
    /// for each message the server sends.
    /// </summary>
    public class IRCClient
    {
        /// <summary>
        /// Only JOIN sets this. Every other event keeps the default UserJoinedChannel, so EventType
        /// means something only in OnJoinChannel handlers.
        /// </summary>
        public enum IrcEventType
        {
            UserJoinedChannel,
            UserJoinedChannelMe
        }

        /// <summary>
        /// Information about one message received from the server.
        /// </summary>
        public class IrcEvent
        {
            /// <summary>
            /// The prefix up to its first '!'. It is null for lines without a prefix, such as a
            /// server PING.
            /// </summary>
            public string Nick;
            /// <summary>
            /// The first argument after the command: the channel for JOIN, PART, KICK and channel
            /// messages, and the recipient for numerics. It is moved out and left null for NICK and
            /// QUIT.
            /// </summary>
            public string Target;
            /// <summary>
            /// The kicked nick for KICK and the new nick for NICK; otherwise null.
            /// </summary>
            public string TargetNicks;
            /// <summary>
            /// Holds the message text for PRIVMSG and the reason for QUIT. For numerics it holds
            /// everything after the recipient nick exactly as sent, leading colons included.
            /// </summary>
            public string EventData;
            /// <summary>
            /// The three-character numeric reply code; null for named commands.
            /// </summary>
            public string StatusId;
            public IrcEventType EventType;
        }

        public delegate void ConnectHandler(object sender);
        public delegate void BeforeJoinChannels(object sender);
        public delegate void DisconnectHandler(object sender);
        public delegate void JoinChannelHandler(object sender, IrcEvent e);
        public delegate void PartChannelHandler(object sender, IrcEvent e);
        public delegate void KickHandler(object sender, IrcEvent e);
        public delegate void NickChangeHandler(object sender, IrcEvent e);
        public delegate void QuitHandler(object sender, IrcEvent e);
        public delegate void PrivateMessageHandler(object sender, IrcEvent e);
        public delegate void StatusMessageHandler(object sender, IrcEvent e);

        /// <summary>
        /// Every event is raised on the reader thread, not on the thread that called Connect.
        /// </summary>
        public event ConnectHandler OnConnect;
        public event BeforeJoinChannels OnBeforeJoinChannels;
        public event DisconnectHandler OnDisconnect;
        public event JoinChannelHandler OnJoinChannel;
        public event PartChannelHandler OnPartChannel;
        public event KickHandler OnKick;
        public event NickChangeHandler OnNickChange;
        public event QuitHandler OnQuit;
        public event PrivateMessageHandler OnPrivateMessage;
        public event StatusMessageHandler OnStatusMessage;

        public string IrcServer;
        public int IrcPort = 6667;
        public string IrcNick;
        public string IrcAlternateNick;
        /// <summary>
        /// Read checks this after each lost connection and before each retry, so clearing it stops
        /// a waiting retry loop at its next check.
        /// </summary>
        public bool AutoReconnect = false;
        public bool LogToFile = false;

        /// <summary>
        /// The channels this client is in.
        /// </summary>
        public List<string> Channels = new List<string>();

        /// <summary>
        /// Milliseconds Read waits before each reconnect attempt, the first included.
        /// </summary>
        private const int ReconnectDelay = 5000;
        /// <summary>
        /// JOIN is sent for each of these on every 001 welcome. Unlike Channels, this list survives
        /// a disconnect, which is how a reconnect rejoins.
        /// </summary>
        private List<string> ChannelsToJoin = new List<string>();
        private TcpClient Client;
        private StreamWriter Writer;
        private StreamWriter LogFile;
        /// <summary>
        /// The nick that IsMe compares against. It is set to IrcNick on Connect, replaced by the
        /// nick named in 001, and follows our own NICK changes.
        /// </summary>
        private string CurrentNick;
        /// <summary>
        /// Set when a QUIT goes out and cleared by Connect, so a deliberate quit is not followed by
        /// a reconnect.
        /// </summary>
        private bool Quitting = false;

        /// <summary>
        /// TcpClient.Connected reports the socket state as of its last operation, so this can stay
        /// true for a while after the server has gone.
        /// </summary>
        public bool Connected
        {
            get { return Client != null && Client.Connected; }
        }

        /// <summary>
        /// Opens the connection and registers; a background thread reads what the server sends.
        /// </summary>
        public void Connect()
        {
            // Cleared so that a dropped link on this new connection is retried even if an earlier
            // session ended with QUIT.
            Quitting = false;
            // Connects synchronously and throws on failure; Read's reconnect loop catches that and
            // tries again.
            Client = new TcpClient(IrcServer, IrcPort);
            NetworkStream stream = Client.GetStream();
            // UTF8Encoding(false) writes no byte-order mark ahead of the first NICK line. IRC
            // lines end with CR LF whatever the platform's default newline is.
            Writer = new StreamWriter(stream, new UTF8Encoding(false));
            Writer.NewLine = "\r\n";
            StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
            // Set before any line arrives, so IsMe works even for lines that come before the 001
            // welcome.
            CurrentNick = IrcNick;
            SendRaw("NICK " + IrcNick);
            SendRaw("USER " + IrcNick + " 0 * :" + IrcNick);
            // The reader thread owns the reader for the connection's life. IsBackground lets the
            // process exit while it blocks in ReadLine.
            Thread t = new Thread(() => Read(reader));
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Connect must have run first, since Writer is created there. A line starting with QUIT,
        /// in any case, marks the coming disconnect as deliberate.
        /// </summary>
        public void SendRaw(string line)
        {
            if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
            {
                Quitting = true;
            }
            // Log takes the same lock again, which Monitor allows. The log entry and the line
            // therefore go out together, and lines from several threads never mix.
            lock (this)
            {
                Log(">> " + line);
                Writer.WriteLine(line);
                Writer.Flush();
            }
        }

        /// <summary>
        /// The text follows the colon, so it may contain spaces; target is a channel or a nick.
        /// </summary>
        public void Say(string target, string text)
        {
            SendRaw("PRIVMSG " + target + " :" + text);
        }

        /// <summary>
        /// Adds a channel to join after registration, and again after a reconnect.
        /// </summary>
        public void AddChannelToJoin(string channel)
        {
            // Duplicates are ignored, so each channel gets one JOIN per welcome.
            if (!ChannelsToJoin.Contains(channel))
            {
                ChannelsToJoin.Add(channel);
            }
        }

        /// <summary>
        /// Sends no PART: the client stays in the channel for now and only stops rejoining it after
        /// a reconnect.
        /// </summary>
        public void RemoveChannel(string channel)
        {
            ChannelsToJoin.Remove(channel);
            Channels.Remove(channel);
        }

        /// <summary>
        /// Handles lines until ReadLine returns null on a closed stream or throws, then tidies up
        /// and, if allowed, reconnects.
        /// </summary>
        private void Read(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Log("<< " + line);
                    Handle(line);
                }
            }
            catch (Exception ex)
            {
                // A lost connection is logged, not rethrown, so the cleanup below still runs.
                Log("Connection lost: " + ex.Message);
            }
            Client.Close();
            // A new connection starts in no channels; ChannelsToJoin is kept for the rejoin.
            Channels.Clear();
            Raise(() => { if (OnDisconnect != null) OnDisconnect(this); });

            // Retries without limit, waiting ReconnectDelay before each attempt. A successful
            // Connect starts a new reader thread, so this thread returns and ends.
            while (AutoReconnect && !Quitting)
            {
                Thread.Sleep(ReconnectDelay);
                try
                {
                    Connect();
                    return;
                }
                catch (Exception ex)
                {
                    Log("Reconnect failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Follows IRC framing: an optional ':prefix', a command, space-separated parameters and an
        /// optional trailing parameter after ' :'. For example, ':n!u@h PRIVMSG #a :hello there'
        /// gives prefix 'n!u@h', command PRIVMSG and args ['#a', 'hello there'], so Nick is 'n',
        /// Target '#a' and EventData 'hello there'.
        /// </summary>
        private void Handle(string line)
        {
            string prefix = null;
            if (line.StartsWith(":"))
            {
                int space = line.IndexOf(' ');
                // A prefix with nothing after it carries no command, so the line is dropped.
                if (space < 0) return;
                prefix = line.Substring(1, space - 1);
                line = line.Substring(space + 1);
            }
            // Numerics keep what follows the command and our nick as it was sent.
            string[] raw = line.Split(new char[] { ' ' }, 3);

            string trailing = null;
            // Only the first ' :' starts the trailing parameter, so later colons stay in the text.
            // For 'PING :tok' the trailing part is 'tok' and what remains is 'PING'.
            int colon = line.IndexOf(" :");
            if (colon >= 0)
            {
                trailing = line.Substring(colon + 2);
                line = line.Substring(0, colon);
            }
            // RemoveEmptyEntries drops the gaps left by doubled spaces. The trailing text is added
            // whole as the last argument.
            List<string> args = new List<string>(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (trailing != null) args.Add(trailing);
            // An empty line leaves no command and is ignored.
            if (args.Count == 0) return;
            // Upper-cased, so 'privmsg' is handled like PRIVMSG.
            string command = args[0].ToUpper();
            args.RemoveAt(0);

            IrcEvent e = new IrcEvent();
            // A server prefix without '!' is kept whole.
            e.Nick = prefix == null ? null : prefix.Split('!')[0];
            e.Target = args.Count > 0 ? args[0] : null;
            // Computed before the switch, so a NICK line from ourselves is still recognised under
            // the old nick.
            bool me = IsMe(e.Nick);

            switch (command)
            {
                case "PING":
                    // The token is echoed back; the tests' Sync relies on this to know that
                    // earlier lines have been handled.
                    SendRaw("PONG :" + e.Target);
                    break;
                case "JOIN":
                    e.EventType = me ? IrcEventType.UserJoinedChannelMe : IrcEventType.UserJoinedChannel;
                    // Only our own join adds the channel, and Contains keeps it listed once if the
                    // JOIN repeats.
                    if (me && !Channels.Contains(e.Target)) Channels.Add(e.Target);
                    Raise(() => { if (OnJoinChannel != null) OnJoinChannel(this, e); });
                    break;
                case "PART":
                    // Only our own part removes the channel; other users leaving change nothing
                    // here.
                    if (me) Channels.Remove(e.Target);
                    Raise(() => { if (OnPartChannel != null) OnPartChannel(this, e); });
                    break;
                case "KICK":
                    // The second argument is the kicked nick. The channel leaves Channels when
                    // that nick is ours, whoever sent the kick.
                    e.TargetNicks = args.Count > 1 ? args[1] : null;
                    if (IsMe(e.TargetNicks)) Channels.Remove(e.Target);
                    Raise(() => { if (OnKick != null) OnKick(this, e); });
                    break;
                case "NICK":
                    e.TargetNicks = e.Target;
                    e.Target = null;
                    if (me) CurrentNick = e.TargetNicks;
                    Raise(() => { if (OnNickChange != null) OnNickChange(this, e); });
                    break;
                case "QUIT":
                    // QUIT has no target; its one argument is the reason, which moves to
                    // EventData.
                    e.EventData = e.Target;
                    e.Target = null;
                    Raise(() => { if (OnQuit != null) OnQuit(this, e); });
                    break;
                case "PRIVMSG":
                    // A PRIVMSG without text gives an empty string rather than null.
                    e.EventData = args.Count > 1 ? args[1] : "";
                    Raise(() => { if (OnPrivateMessage != null) OnPrivateMessage(this, e); });
                    break;
                default:
                    // Any three-character command starting with a digit is a numeric reply. Other
                    // unknown commands are ignored.
                    if (command.Length == 3 && char.IsDigit(command[0]))
                    {
                        e.StatusId = command;
                        // raw was split before the trailing colon was removed, so raw[2] is
                        // everything after the recipient nick, unchanged. For '353 bot = #c :x @y'
                        // it is '= #c :x @y'.
                        e.EventData = raw.Length > 2 ? raw[2] : "";
                        Raise(() => { if (OnStatusMessage != null) OnStatusMessage(this, e); });
                        // 001 confirms registration, and a server accepts JOIN only after that.
                        if (command == "001")
                        {
                            // The welcome's target is the nick the server registered, which can
                            // differ from IrcNick.
                            CurrentNick = e.Target;
                            Raise(() => { if (OnConnect != null) OnConnect(this); });
                            Raise(() => { if (OnBeforeJoinChannels != null) OnBeforeJoinChannels(this); });
                            // Iterates a copy, so changes to the list while the JOINs go out
                            // cannot break the loop.
                            foreach (string channel in ChannelsToJoin.ToArray())
                            {
                                SendRaw("JOIN " + channel);
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// A case-insensitive match against CurrentNick. It is false when either nick is null, as
        /// for prefix-less server lines.
        /// </summary>
        private bool IsMe(string nick)
        {
            return nick != null && CurrentNick != null && nick.ToLower() == CurrentNick.ToLower();
        }

        /// <summary>
        /// Runs an event's handlers; a handler that fails is logged and reading goes on.
        /// </summary>
        private void Raise(Action handlers)
        {
            try
            {
                handlers();
            }
            catch (Exception ex)
            {
                // The full exception text, stack included, goes to the log; nothing is kept when
                // LogToFile is off.
                Log("Event handler failed: " + ex);
            }
        }

        /// <summary>
        /// Does nothing unless LogToFile is set. On first use it opens a file beside the executing
        /// assembly, named by that day's date, in append mode with a flush after each line. The
        /// file stays open, so its name keeps the date it was opened on.
        /// </summary>
        private void Log(string s)
        {
            if (!LogToFile) return;
            lock (this)
            {
                if (LogFile == null)
                {
                    string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    LogFile = new StreamWriter(Path.Combine(dir, "IRC-" + String.Format("{0:yyyyMMdd}", DateTime.Now) + ".log"), true);
                    LogFile.AutoFlush = true;
                }
                LogFile.WriteLine("[" + DateTime.Now + "] " + s);
            }
        }
    }
}
