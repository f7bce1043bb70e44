/*
 * Runs an IRC bot as a Windows service that passes IRC activity to plugin DLLs and acts on what
 * they return. OnStart creates the working folders, reads config.xml, loads every plugin in the
 * Plugins folder and then connects the IRCClient. Each IRC handler builds a CowbellEventValues
 * through EventValues and hands it to InvokePlugins, which calls every loaded plugin whose
 * HandleEvents flags cover the event and feeds each reply to IrcOutput, which turns it into IRC
 * traffic or service actions. Zip files dropped into Inbox are queued by a FileSystemWatcher and
 * unpacked by ProcessInbox on a timer, while zips in Pending are unpacked before plugins load at
 * startup. A loopback TCP listener lets another local process set the text sent with QUIT when the
 * service stops.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Threading;
using System.Xml.XPath;
using Microsoft.Win32;
using Brarelor.Cowbell;
using Brarelor.IRC;
using Timer = System.Timers.Timer;

namespace Cowbell
{
    public class CowbellService : ServiceBase
    {
        /// <summary>
        /// All folders and the log file are placed next to the running assembly, not relative to
        /// the process's current directory.
        /// </summary>
        private static string AppDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static string PluginDir = Path.Combine(AppDir, "Plugins");
        private static string AppDataDir = Path.Combine(AppDir, "Data");
        private static string InboxDir = Path.Combine(AppDir, "Inbox");
        /// <summary>
        /// The name has the form Cowbell-yyyyMMdd.&lt;process id&gt;.log, so two runs on the same
        /// day write separate files. The date is fixed once, when the type initialises, so a run
        /// that spans midnight keeps writing to its first file.
        /// </summary>
        private static string LogFileName = "Cowbell-" + String.Format("{0:yyyyMMdd}", DateTime.Now) + "." + Process.GetCurrentProcess().Id + ".log";
        /// <summary>
        /// One writer is shared by every Log call and is also handed to Users and BotInfo. OnStop
        /// closes it as its last step, so nothing should log after that point.
        /// </summary>
        private static StreamWriter slog = new StreamWriter(Path.Combine(AppDir, LogFileName));
        /// <summary>
        /// Toggled at run time by the debug command. Users and BotInfo receive a copy of the bool
        /// at construction, so they do not see later toggles.
        /// </summary>
        private static bool Debug = false;
        private FileSystemWatcher fsw;

        /// <summary>
        /// Flushes after every line, so the file holds each entry as soon as it is written.
        /// </summary>
        public static void Log(string s)
        {
            slog.WriteLine("[" + DateTime.Now.ToString() + "] " + s);
            slog.Flush();
        }

        public CowbellUserManager Users;
        public CowbellInfo BotInfo;
        public XPathNavigator Config;
        public Thread InboxProcessor;

        /// <summary>
        /// PluginList holds every plugin that passed loading and is exposed to plugins through
        /// EventValues. LoadedPlugins is the list that actually receives events. InvokePlugins
        /// removes slow plugins only from LoadedPlugins, so a disabled plugin still appears in
        /// PluginList until LoadPlugins clears both lists.
        /// </summary>
        private List<ICowbellPlugin> PluginList = new List<ICowbellPlugin>();
        private List<ICowbellPlugin> LoadedPlugins = new List<ICowbellPlugin>();
        private IRCClient irc = new IRCClient();
        /// <summary>
        /// Replaced at startup by the first character of the char element in config.xml.
        /// </summary>
        private char CommandCharacter = '!';
        /// <summary>
        /// Holds the commands of every loaded plugin in load order, with no check for duplicates,
        /// so a name defined twice matches twice and raises two Command events.
        /// </summary>
        private List<CowbellCommandDefinition> Commands = new List<CowbellCommandDefinition>();
        private List<CowbellPluginSetting> Settings = new List<CowbellPluginSetting>();
        /// <summary>
        /// Raises a Timer event for plugins every 5 seconds. It is enabled on connect and disabled
        /// on disconnect.
        /// </summary>
        private Timer timer = new Timer(5000);
        /// <summary>
        /// Raw IRC lines from the command elements of config.xml, sent in document order before
        /// channels are joined.
        /// </summary>
        private List<string> StartupCommands = new List<string>();
        /// <summary>
        /// Its handler only switches it off, so after each connect it fires once, 10 seconds later.
        /// </summary>
        private Timer cmds = new Timer(10000);
        private CowbellStorageManager cs = new CowbellStorageManager("cowbell", AppDataDir);
        /// <summary>
        /// Full paths reported by the inbox watcher. Both the watcher callback and ProcessInbox
        /// lock on this list, because they run on different threads.
        /// </summary>
        public List<string> IncomingPlugins = new List<string>();
        /// <summary>
        /// Enabled in the constructor, so the inbox is checked every 5 seconds from construction
        /// onward, not only after OnStart.
        /// </summary>
        public Timer PluginProcessor = new Timer(5000);
        /// <summary>
        /// Bound to the loopback address only, so only processes on the same machine can change the
        /// quit message.
        /// </summary>
        public TcpListener QuitMessage = new TcpListener(IPAddress.Loopback, 2999);
        public string QuitMessageString = "Bye now!";
        /// <summary>
        /// Paths that could not be deleted when first tried. DeleteTimer retries them.
        /// </summary>
        public List<string> FilesToDelete = new List<string>();
        /// <summary>
        /// Constructed with 60 seconds, but OnStart changes the interval to 30 seconds before
        /// starting it.
        /// </summary>
        public Timer DeleteTimer = new Timer(60000);
        private IContainer components = null;

        /// <summary>
        /// Only sets things up: it wires the IRC handlers, creates the helper objects and starts
        /// the inbox watcher and the quit listener. Connecting and plugin loading happen later, in
        /// OnStart.
        /// </summary>
        public CowbellService()
        {
            InitializeComponent();
            irc.LogToFile = true;

            if (!Directory.Exists(AppDataDir))
            {
                Directory.CreateDirectory(AppDataDir);
            }

            irc.OnConnect += new IRCClient.ConnectHandler(irc_OnConnect);
            irc.OnJoinChannel += new IRCClient.JoinChannelHandler(irc_OnJoinChannel);
            irc.OnStatusMessage += new IRCClient.StatusMessageHandler(irc_OnStatusMessage);
            irc.OnPrivateMessage += new IRCClient.PrivateMessageHandler(irc_OnPrivateMessage);
            irc.OnKick += new IRCClient.KickHandler(irc_OnKick);
            irc.OnNickChange += new IRCClient.NickChangeHandler(irc_OnNickChange);
            irc.OnPartChannel += new IRCClient.PartChannelHandler(irc_OnPartChannel);
            irc.OnQuit += new IRCClient.QuitHandler(irc_OnQuit);
            irc.OnBeforeJoinChannels += new IRCClient.BeforeJoinChannels(irc_OnBeforeJoinChannels);
            // Users and BotInfo share this service's IRCClient, log writer and the Debug value as
            // it is at this moment.
            Users = new CowbellUserManager(irc, slog, Debug, cs);
            BotInfo = new CowbellInfo(slog, Debug);

            // The folder must exist before the FileSystemWatcher is constructed, because the
            // watcher rejects a missing directory. CreateDirectory does nothing when the folder is
            // already there.
            Directory.CreateDirectory(InboxDir);
            fsw = new FileSystemWatcher(InboxDir);
            // Only Created events are queued. A path is queued as soon as the file appears, and
            // ProcessInbox waits 5 seconds before reading the queue.
            fsw.Created += new FileSystemEventHandler(fsw_Created);
            fsw.EnableRaisingEvents = true;
            // Runs one inbox pass when OnStart starts it. All later passes come from
            // PluginProcessor.
            InboxProcessor = new Thread(ProcessInbox);
            PluginProcessor.Enabled = true;
            PluginProcessor.Elapsed += new ElapsedEventHandler(PluginProcessor_Elapsed);
            QuitMessage.Start();
            // A background thread, so this loop does not keep the process alive when the service
            // shuts down.
            var t = new Thread(QuitMessageServer);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Host a listener for quit connections.
        /// </summary>
        private void QuitMessageServer()
        {
            // Serves one client at a time and reads a single Receive of at most 512 bytes. Only
            // the first chunk counts: for example, sending "Going down\r\nmore" sets
            // QuitMessageString to "Going down". A client that sends nothing sets it to an empty
            // string.
            while(true)
            {
                try
                {
                    var tcp = QuitMessage.AcceptTcpClient();
                    byte[] buffer = new byte[512];
                    int count = tcp.Client.Receive(buffer);
                    string message = Encoding.ASCII.GetString(buffer, 0, count);
                    // Splitting with a count of 2 makes element 0 the text before the first CR, LF
                    // or NUL, or the whole text when there is none.
                    QuitMessageString = message.Split(new char[] { '\r', '\n', '\0' }, 2)[0];
                    tcp.Close();
                }
                catch (Exception ex)
                {
                    // After OnStop calls QuitMessage.Stop, the pending accept throws and the
                    // socket is no longer bound, so the thread ends quietly. Any other error is
                    // logged and the loop keeps accepting.
                    if (!QuitMessage.Server.IsBound) return;
                    Log("QuitMessageServer: " + ex);
                }
            }
        }

        void PluginProcessor_Elapsed(object sender, ElapsedEventArgs e)
        {
            ProcessInbox();
        }

        /// <summary>
        /// Process the inbox folder.
        /// </summary>
        public void ProcessInbox()
        {
            // Waits first, then copies and clears the queue under the lock. Files that arrive
            // while this pass runs are left for the next pass.
            Thread.Sleep(5000);
            string[] incoming;
            lock (IncomingPlugins)
            {
                incoming = IncomingPlugins.ToArray();
                IncomingPlugins.Clear();
            }
            // Returns silently when nothing is queued, so idle timer ticks leave no log lines.
            if (incoming.Length == 0) return;
            Log("[Inbox] Beginning Inbox Processing...");
            foreach (var file in incoming)
            {
                Log("[Inbox] Processing " + file);
                ZipFile zip = null;
                try
                {
                    zip = new ZipFile(file);
                    // Only the first .dll entry is extracted, because of the break. If the zip
                    // holds no DLL, dll stays empty and LoadPlugin is given the Plugins folder
                    // path, which fails below.
                    var dlls = zip.SelectEntries("*.dll").ToList();
                    var dll = "";
                    foreach (var part in dlls)
                    {
                        part.Extract(PluginDir);
                        dll = part.FileName;
                        Log("[Inbox] Unzipped " + part.FileName);
                        break;
                    }
                    ICowbellPlugin plugin;
                    try
                    {
                        // LoadPlugin registers the plugin's commands and settings and adds it to
                        // both plugin lists, so it receives events from this point on.
                        plugin = LoadPlugin(Path.Combine(PluginDir, dll), false);
                        Log("[Inbox] Loaded Plugin DLL " + plugin.PluginID);
                    }
                    catch (Exception ex)
                    {
                        Log("[Inbox] " + dll + " is not a plugin.  " + ex.Message);
                        // The continue skips the deletion below, so the zip stays in Inbox. The
                        // finally block still disposes it.
                        continue;
                    }
                    // LoadPlugin returns null when no class in the DLL passes its checks. The
                    // optional files and the announcement are then skipped, but the zip is still
                    // deleted.
                    if (plugin != null)
                    {
                        try
                        {
                            // config.xml and db.cds are optional. A missing entry is skipped by
                            // the null check, and a failed extraction is logged without stopping
                            // the install.
                            var config = zip["config.xml"];
                            if (config != null)
                            {
                                config.Extract(Path.Combine(AppDataDir, plugin.PluginID + ".config.xml"));
                            }
                        }
                        catch
                        {
                            Log("Unable to unzip config.xml from " + dll + ".  The file may already exist.");
                        }

                        try
                        {
                            var cds = zip["db.cds"];
                            if (cds != null)
                            {
                                cds.Extract(Path.Combine(AppDataDir, plugin.PluginID + ".cds"));
                            }
                        }
                        catch
                        {
                            Log("Unable to unzip db.cds from " + dll + ". The file may already exist.");
                        }

                        // The announcement goes to every joined channel, and only while connected.
                        if (irc.Connected)
                        {
                            foreach (var channel in irc.Channels)
                            {
                                irc.Say(channel, "New Plugin Installed: " + plugin.PluginName + " version " + plugin.PluginVersion + ".  " + plugin.PluginCommands.Count + " new commands, " + plugin.PluginSettings.Count + " new settings.");
                            }
                        }
                    }
                    // The zip is disposed before the delete so its handle on the file is released.
                    // If the delete still fails, the path is queued for DeleteTimer.
                    zip.Dispose();
                    try
                    {
                        File.Delete(file);
                        Log("[Inbox] Deleted " + file);
                    }
                    catch
                    {
                        FilesToDelete.Add(file);
                        Log("[Inbox] Deferred deletion of " + file);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure to open or read the zip ends up here. The path has already left
                    // the queue, so it is not retried.
                    Log(file + " is not valid.  Deleting file.  " + ex.Message + "\r\n" + ex.StackTrace);
                }
                finally
                {
                    if (zip != null) zip.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs each config-defined raw command, in document order, when IRCClient raises
        /// OnBeforeJoinChannels.
        /// </summary>
        void irc_OnBeforeJoinChannels(object sender)
        {
            foreach (var item in StartupCommands)
            {
                irc.SendRaw(item);
            }
        }

        /// <summary>
        /// Runs on a watcher thread and only queues the path. Processing happens later in
        /// ProcessInbox.
        /// </summary>
        void fsw_Created(object sender, FileSystemEventArgs e)
        {
            lock (IncomingPlugins)
            {
                IncomingPlugins.Add(e.FullPath);
            }
        }

        /// <summary>
        /// A user has quit IRC.
        /// </summary>
        /// <param name="sender">The object that sent the event.</param>
        /// <param name="e">Information about the event.</param>
        void irc_OnQuit(object sender, IRCClient.IrcEvent e)
        {
            // The tracked account is removed before EventValues runs, so plugins build the Quit
            // event after the removal. Plugins are notified whether or not the nick was tracked.
            if (Users.GetUser(e.Nick) != null)
            {
                if (Debug)
                {
                    foreach (var channel in irc.Channels)
                    {
                        irc.Say(channel, e.Nick + " has quit IRC");
                    }
                }

                Users.Accounts.Remove(Users.GetUser(e.Nick));
            }

            CowbellEventValues cev = EventValues(e.Nick, e.Target, CowbellEvents.Quit);
            InvokePlugins(cev);
        }

        /// <summary>
        /// A user has left a channel that we are also in.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">Information about the event.</param>
        void irc_OnPartChannel(object sender, IRCClient.IrcEvent e)
        {
            if (Users.GetUser(e.Nick) != null)
            {
                if (Debug)
                {
                    irc.Say(e.Target, e.Nick + " left channel " + e.Target);
                }
                Users.GetUser(e.Nick).RemoveChannel(e.Target);
            }
            // When the nick leaving is the bot's own, it re-sends NICK with that same nick.
            if (e.Nick == irc.IrcNick)
            {
                irc.SendRaw("NICK " + irc.IrcNick);
            }

            CowbellEventValues cev = EventValues(e.Nick, e.Target, CowbellEvents.Part);
            InvokePlugins(cev);

        }

        /// <summary>
        /// A user has changed their nick.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">Information about the event.</param>
        void irc_OnNickChange(object sender, IRCClient.IrcEvent e)
        {
            if (Users.GetUser(e.Nick) != null)
            {
                if (Debug)
                {
                    foreach (var channel in irc.Channels)
                    {
                        irc.Say(channel, e.Nick + " changed nick to " + e.TargetNicks);
                    }
                }
                // Only the stored nick is changed. The plugin event is still built with e.Nick,
                // the nick used before the change.
                Users.GetUser(e.Nick).Nick = e.TargetNicks;
            }

            CowbellEventValues cev = EventValues(e.Nick, e.Target, CowbellEvents.NickChange);
            InvokePlugins(cev);
        }

        void irc_OnKick(object sender, IRCClient.IrcEvent e)
        {
            // Case-insensitive containment test: if TargetNicks contains either the bot's nick or
            // its alternate nick, it rejoins the channel. Otherwise the kicked user loses that
            // channel in Users. Kicks are not passed to plugins.
            if ((e.TargetNicks.ToLower().IndexOf(irc.IrcNick.ToLower()) >= 0) || (e.TargetNicks.ToLower().IndexOf(irc.IrcAlternateNick.ToLower()) >= 0))
            {
                irc.SendRaw("JOIN " + e.Target);
            }
            else
            {
                Users.GetUser(e.TargetNicks).RemoveChannel(e.Target);
            }
        }

        
        /// <summary>
        /// Each handler is removed before it is added. AutoReconnect can raise OnConnect many
        /// times, and without the removal every reconnect would add another subscription. Removing
        /// a handler that was never added does nothing.
        /// </summary>
        void irc_OnConnect(object sender)
        {
            irc.OnDisconnect -= irc_OnDisconnect;
            irc.OnDisconnect += new IRCClient.DisconnectHandler(irc_OnDisconnect);
            timer.Elapsed -= timer_Elapsed;
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            timer.Enabled = true;
            cmds.Elapsed -= cmds_Elapsed;
            cmds.Elapsed += new ElapsedEventHandler(cmds_Elapsed);
            cmds.Enabled = true;
        }

        /// <summary>
        /// Disabling itself on the first tick turns this repeating timer into a one-shot.
        /// </summary>
        private void cmds_Elapsed(object sender, ElapsedEventArgs e)
        {
            cmds.Enabled = false;

        }

        /// <summary>
        /// Timer events carry empty nick and channel, so plugins must not rely on them for replies.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CowbellEventValues cev = EventValues(string.Empty, string.Empty, CowbellEvents.Timer);
            InvokePlugins(cev);
        }

        /// <summary>
        /// A private message was received.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">Information about the event.</param>
        void irc_OnPrivateMessage(object sender, IRCClient.IrcEvent e)
        {
            // An unknown sender is first registered with e.Target as its channel, even when the
            // target is the bot's own nick.
            if (Users.GetUser(e.Nick) == null)
            {
                Users.UserJoinedChannel(e.Nick, e.Target);
            }
            // A message sent straight to the bot is matched by its first word, ignoring case and
            // needing no command character. Mode 0: the next word starts with '#', so "kick #chan
            // bob" checks the level on #chan and sends Channel "#chan", EventData ["kick","bob"],
            // and a reply to the sender. Mode 1: "help topics" checks the global level and uses
            // the sender as the channel. Mode 2: a bare "help" also checks the global level.
            if ((e.Target.ToLower() == irc.IrcNick.ToLower()) || (e.Target.ToLower() == irc.IrcAlternateNick.ToLower()))
            {
                string[] parts = e.EventData.Split(new char[] { ' ' }, 2);
                foreach (var definition in Commands)
                {
                    if (definition.Command.ToLower() == parts[0].ToLower())
                    {
                        if (parts.Length > 1)
                        {
                            if (parts[1].StartsWith("#"))
                            {
                                string[] bits = parts[1].Split(new char[] { ' ' }, 2);
                                // Command is in channel.
                                var usr = Users.GetUser(e.Nick);
                                if ((usr != null) && (usr.ChannelUserLevel(bits[0]) >= definition.RequiredUserLevel))
                                {
                                    Log("Executing command " + definition.Command + " in private message mode 0");
                                    CowbellEventValues cev = EventValues(e.Nick, bits[0], CowbellEvents.Command);
                                    cev.ReplyTarget = e.Nick;
                                    cev.EventData.Add(parts[0]);
                                    if (bits.Length > 1) cev.EventData.Add(bits[1]);
                                    InvokePlugins(cev);
                                }
                                else
                                {
                                    irc.Say(e.Nick, "You do not have the required privileges to issue that command.");
                                }
                            }
                            if (!parts[1].StartsWith("#"))
                            {
                                 // Command is not in channel.
                                var usr = Users.GetUser(e.Nick);
                                if ((usr != null) && (usr.GlobalUserLevel >= definition.RequiredUserLevel))
                                {
                                    Log("Executing command " + definition.Command + " in private message mode 1");
                                    CowbellEventValues cev = EventValues(e.Nick, e.Nick, CowbellEvents.Command);
                                    cev.EventData.Add(parts[0]);
                                    if (parts.Length > 1) cev.EventData.Add(parts[1]);
                                    InvokePlugins(cev);
                                }
                                else
                                {
                                    irc.Say(e.Nick, "You do not have the required privileges to issue that command.");
                                }
                            }
                        }
                        else
                        {
                            var usr = Users.GetUser(e.Nick);
                            if ((usr != null) && (usr.GlobalUserLevel >= definition.RequiredUserLevel))
                            {
                                Log("Executing command " + definition.Command + " in private message mode 2");
                                CowbellEventValues cev = EventValues(e.Nick, e.Nick, CowbellEvents.Command);
                                cev.EventData.Add(parts[0]);
                                if (parts.Length > 1) cev.EventData.Add(parts[1]);
                                InvokePlugins(cev);
                            }
                            else
                            {
                                irc.Say(e.Nick, "You do not have the required privileges to issue that command.");
                            }
                        }
                    }
                }

            }
            // Runs for direct messages as well, so a direct message that starts with the command
            // character is also handled the channel way. Text without it becomes a PrivMsg event,
            // so a direct command without the character raises both Command and PrivMsg.
            if (e.EventData[0] == CommandCharacter)
            {
                // Only the exact text (for example "!debug") from a user whose global level is
                // Controller toggles Debug. Matching then continues below as for any other
                // command.
                if (e.EventData == CommandCharacter + "debug" && Users.GetUser(e.Nick) != null && Users.GetUser(e.Nick).GlobalUserLevel == CowbellUserLevel.Controller)
                {
                    Debug = !Debug;
                    irc.Say(e.Target, "Debug mode: " + Debug);
                }
                // Trim removes the command character from both ends and repeats, so "!!roll!"
                // becomes "roll".
                string command = e.EventData.Trim(new char[] { CommandCharacter });
                string[] bits = command.Split(new char[] { ' ' }, 2);
                // "!set volume 5" gives bits ["set","volume 5"] and parts ["volume","5"]. Every
                // loaded plugin's settings are searched by name, ignoring case. A match needs a
                // known user whose level on e.Target reaches setting.UserLevel, and the Config
                // event then goes straight to that plugin's IrcEvent, without InvokePlugins'
                // timing or exception handling.
                if (bits[0].ToLower() == "set")
                {
                    // Set command.
                    Log("Processing set command from " + e.Nick + " in " + e.Target);
                    bool set = false;
                    if (bits.Length > 1)
                    {
                        string[] parts = bits[1].Split(new char[] { ' ' }, 2);
                        if (parts.Length >= 1)
                        {
                            var usr = Users.GetUser(e.Nick);
                            Log("Set command (" + command + "): Calling user account is " + usr);
                            foreach (var plugin in LoadedPlugins)
                            {
                                foreach (var setting in plugin.PluginSettings)
                                {
                                    if (setting.SettingName.ToLower() == parts[0].ToLower())
                                    {
                                        if (usr != null)
                                        {
                                            // set becomes true on a match even when permission is
                                            // refused, so the user gets the refusal but not also
                                            // "That setting does not exist". A bare "!set" with no
                                            // argument skips this return and falls through to
                                            // command matching.
                                            set = true;
                                            if (usr.ChannelUserLevel(e.Target) >= setting.UserLevel)
                                            {
                                                CowbellEventValues cev = EventValues(e.Nick, e.Target, CowbellEvents.Config);
                                                cev.ReplyTarget = e.Target;
                                                cev.EventData.Add(parts[0]);
                                                if (parts.Length > 1) cev.EventData.Add(parts[1]);
                                                IrcOutput(plugin.IrcEvent(cev));
                                            }
                                            else
                                            {
                                                irc.Say(e.Target, "You do not have permission to change that setting.");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (!set)
                        {
                            irc.Say(e.Target, "That setting does not exist.");
                        }
                        return;
                    }
                }
                // The command name is passed lowercased in EventData[0], with the rest of the text
                // in EventData[1]. Command events go to every plugin whose HandleEvents includes
                // Command, not only the plugin that declared the command, so each plugin must
                // check the name itself.
                foreach (var definition in Commands)
                {
                    if (definition.Command.ToLower() == bits[0].ToLower())
                    {
                        var u = Users.GetUser(e.Nick);
                        if (Debug)
                        {
                            irc.Say(e.Target, e.Nick + " issued command " + command + " requiring user level " + definition.RequiredUserLevel + ".  User possesses user level " + u.ChannelUserLevel(e.Target));
                        }
                        if ((u != null) && (u.ChannelUserLevel(e.Target) >= definition.RequiredUserLevel))
                        {

                            CowbellEventValues cev = EventValues(e.Nick, e.Target, CowbellEvents.Command);
                            cev.EventData.Add(bits[0].ToLower());
                            if (bits.Length > 1) cev.EventData.Add(bits[1]);
                            InvokePlugins(cev);
                        }
                        else
                        {
                            irc.Say(e.Target, "You do not have the required privileges to issue that command.");
                        }
                    }
                }
            }
            else
            {
                CowbellEventValues cev = EventValues(e.Nick, e.Target, CowbellEvents.PrivMsg);
                cev.EventData.Add(e.EventData);
                InvokePlugins(cev);
            }
        }

        /// <summary>
        /// A numeric command or a server message was sent to us.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">Information about the event.</param>
        void irc_OnStatusMessage(object sender, IRCClient.IrcEvent e)
        {
            // 353 is the IRC names reply. For example, if EventData were "= #chan :alice @bob",
            // bits would be ["= #chan ", "alice @bob"], prefix[1] would be " #chan", and the users
            // "alice" and "@bob" would each be recorded in #chan with any mode prefix kept. A
            // reply with more than one ':' gives more than two parts and is ignored.
            if (e.StatusId == "353")
            {
                string[] bits = e.EventData.Split(':');
                if (bits.Length == 2)
                {
                    string[] prefix = bits[0].Trim().Split(new char[] { '=' });
                    
                    if (!bits[0].Trim().Contains('='))
                    {
                        prefix = bits[0].Trim().Split('@');
                    }
                    string[] users = bits[1].Trim(new char[] { ':', ' ' }).Split(new char[] { ' ' });
                    string channel = prefix[1];
                    foreach (var user in users)
                    {
                        Users.UserJoinedChannel(user.Trim(), channel.Trim());
                    }
                }
            }
            // 433 means the nick is already in use, so the client switches to the alternate nick.
            // Every status message, whatever its number, is then passed to plugins.
            if (e.StatusId == "433")
            {
                irc.SendRaw("NICK " + irc.IrcAlternateNick);
            }

            CowbellEventValues cev = EventValues(e.Nick, e.Target, CowbellEvents.Status);
            cev.EventData.Add(e.EventData);
            InvokePlugins(cev);

        }

        /// <summary>
        /// The event starts by replying to the channel, which callers may then change.
        /// LoadedPlugins is set to PluginList and RegisteredCommands to Commands, so plugins get
        /// the live lists, not copies. The null checks only skip null values, and callers in this
        /// file pass string.Empty rather than null.
        /// </summary>
        public CowbellEventValues EventValues(string nick, string channel, CowbellEvents evt)
        {
            CowbellEventValues cev = new CowbellEventValues();
            cev.ReplyTarget = channel;
            cev.Nick = nick;
            cev.Channel = channel;
            cev.CommandCharacter = CommandCharacter;
            cev.EventType = evt;
            cev.HostMask = "";
            cev.LoadedPlugins = PluginList;
            if (channel != null) cev.UserList = Users.GetUserList(channel);
            if (nick != null) cev.User = Users.GetUser(nick);
            if (channel != null) cev.NickList = Users.GetNickList(channel);
            cev.RegisteredCommands = Commands;
            return cev;
        }

        /// <summary>
        /// Lines are handled in order, with a 50 ms pause after each one whatever its type, so a
        /// 20-line reply takes at least one second. Only Message, Notice and Action text is cut: a
        /// 450-character line becomes its first 400 characters plus "...", 403 in all. Join, Part,
        /// Quit and Debug use LineString as given.
        /// </summary>
        public void IrcOutput(CowbellOutput o)
        {
            foreach (var l in o.Lines)
            {
                var line = l.LineString;
                if (line.Length > 400)
                {
                    Log("Flood Warning: Data received from plugin exceeds 400 characters and has been truncated.");
                    line = line.Substring(0, 400) + "...";
                }
                if (l.OutputType == CowbellOutputType.Message)
                {
                    irc.Say(l.Target, line);
                }
                if (l.OutputType == CowbellOutputType.Notice)
                {
                    irc.SendRaw("NOTICE " + l.Target + " :" + line);
                }
                if (l.OutputType == CowbellOutputType.Join)
                {
                    // A joined channel is also recorded in BotInfo.Channels and the client's
                    // channel list, the same way OnStart sets up channels from config.xml.
                    irc.SendRaw("JOIN " + l.LineString);
                    BotInfo.Channels.Add(l.LineString);
                    irc.AddChannelToJoin(l.LineString);
                }
                if (l.OutputType == CowbellOutputType.Part)
                {
                    irc.SendRaw("PART " + l.LineString);
                    try
                    {
                        BotInfo.Channels.Remove(l.LineString);
                    }
                    catch
                    { }
                    irc.RemoveChannel(l.LineString);
                }
                if (l.OutputType == CowbellOutputType.Action)
                {
                    // Character 1 is the CTCP delimiter, which marks the message as an ACTION.
                    irc.SendRaw("PRIVMSG " + l.Target + " :" + Convert.ToChar(1) + "ACTION " + line);
                }
                if (l.OutputType == CowbellOutputType.Quit)
                {
                    // Stops the service named "Cowbell", the name set in InitializeComponent.
                    // OnStop then runs and sends a second QUIT carrying QuitMessageString.
                    irc.SendRaw("QUIT :" + l.LineString);
                    ServiceController service = new ServiceController("Cowbell");
                    service.Stop();
                }
                if (l.OutputType == CowbellOutputType.Restart)
                {
                    Process.Start(Path.Combine(AppDir, "cbc.exe"), "restart");
                }
                if (l.OutputType == CowbellOutputType.Debug)
                {
                    Log(l.LineString);
                }

                if (Debug && l.OutputType == CowbellOutputType.Debug)
                {
                    irc.Say(l.Target, "***DEBUG:" + l.LineString);
                }
                if (l.OutputType == CowbellOutputType.LoadPlugin)
                {
                    // Runs an inbox pass on the calling thread, including its 5-second wait, so
                    // this output line blocks the plugin that produced it.
                    ProcessInbox();
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A plugin gets the event only when every bit of the event type is set in its
        /// HandleEvents. Plugins run one after another on the calling thread and share a single
        /// cev, whose DataDir is reset for each plugin to Data\&lt;PluginID&gt;. A plugin exception
        /// is logged with the event details and the loop moves on to the next plugin.
        /// </summary>
        public void InvokePlugins(CowbellEventValues cev)
        {
            List<ICowbellPlugin> toRemove = new List<ICowbellPlugin>();
            if (Debug) Log("Debug: Invoking plugin for " + cev.EventType + " (" + (cev.EventData.Count > 0 ? cev.EventData[0] : "") + ")");
            foreach (var item in LoadedPlugins)
            {
                if ((item.HandleEvents & cev.EventType) == cev.EventType)
                {
                    DateTime startPluginTime = DateTime.Now;
                    cev.DataDir = Path.Combine(AppDataDir, item.PluginID);
                    try
                    {
                        var output = item.IrcEvent(cev);
                        if (Debug) Log("Debug: Plugin " + item.PluginName + " returned " + output.Lines.Count + " items.");
                        IrcOutput(output);
                    }
                    catch (Exception ex)
                    {
                        Log("-- Plugin invocation failed: " + item.PluginName + " (" + ex.Message + ")");
                        Log(ex.StackTrace);
                        if (cev.EventData.Count == 1)
                        {
                            Log("Data sent: " + cev.EventData[0]);
                        }
                        if (cev.EventData.Count == 2)
                        {
                            Log("Parameters: " + cev.EventData[1]);
                        }

                        Log("Channel: " + cev.Channel);
                        Log("Event Type: " + cev.EventType);
                        Log("Nick: " + cev.Nick);
                        Log("Reply Target: " + cev.ReplyTarget);
                        Log("---------------------------");
                    }

                    // The time includes IrcOutput and its 50 ms pauses. From 15 up to 60 seconds
                    // only a warning is logged. At 60 seconds or more the plugin is collected for
                    // removal.
                    TimeSpan pluginDelay = DateTime.Now - startPluginTime;
                    if (pluginDelay.TotalSeconds > 15 && pluginDelay.TotalSeconds < 60)
                    {
                        Log("-- Plugin " + item.PluginName + item.PluginID + " took more than 15 seconds to return.");
                    }
                    if (pluginDelay.TotalSeconds >= 60)
                    {
                        Log("-- Plugin " + item.PluginName + item.PluginID + " took more than a minute to return and has been disabled.");
                        if (Debug)
                        {
                            irc.Say(cev.Channel, "Warning: Plugin '" + item.PluginName + "' has been disabled because it took too long to respond.");
                        }
                        toRemove.Add(item);
                    }
                }
            }
            // Removal waits until after the loop, because changing LoadedPlugins while the foreach
            // enumerates it would throw.
            foreach (var item in toRemove)
            {
                LoadedPlugins.Remove(item);
            }
        }

        /// <summary>
        /// Joined a channel event.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">Information about the event.</param>
        void irc_OnJoinChannel(object sender, IRCClient.IrcEvent e)
        {
            // When another user joins, Users is updated and plugins get Join. When the bot itself
            // joins, the channel goes into BotInfo.Channels and plugins get BotJoin.
            if (e.EventType == IRCClient.IrcEventType.UserJoinedChannel)
            {
                // Some user joined our channel
                Users.UserJoinedChannel(e.Nick, e.Target);

                CowbellEventValues cev = EventValues(e.Nick, e.Target, CowbellEvents.Join);
                InvokePlugins(cev);
            }
            if (e.EventType == IRCClient.IrcEventType.UserJoinedChannelMe)
            {
                BotInfo.Channels.Add(e.Target);
                CowbellEventValues cev = EventValues(e.Nick, e.Target, CowbellEvents.BotJoin);
                InvokePlugins(cev);
            }

        }

        /// <summary>
        /// Stops the plugin timer only. OnConnect enables it again when the client reconnects.
        /// </summary>
        void irc_OnDisconnect(object sender)
        {
            timer.Enabled = false;
        }

        
        /// <summary>
        /// Loads the assembly and creates, through its parameterless constructor, each public class
        /// that implements ICowbellPlugin. A class is kept when its version contains
        /// digits.digits.digits anywhere (so "v1.2.3-beta" passes), its name is not empty, and its
        /// ID contains a braced GUID. If a DLL holds several valid classes, all are registered and
        /// the last one is returned. Config must already be set, because commands and settings are
        /// looked up in it.
        /// </summary>
        protected ICowbellPlugin LoadPlugin(string file, bool upgrade)
        {
            try
            {
                ICowbellPlugin plugin = null;

                Assembly currentAssembly = Assembly.LoadFile(file);
                foreach (Type type in currentAssembly.GetTypes())
                {
                    if (!type.IsClass || type.IsNotPublic) continue;
                    Type[] interfaces = type.GetInterfaces();

                    if (interfaces.Contains(typeof(ICowbellPlugin)))
                    {
                        ICowbellPlugin aPlugin = (ICowbellPlugin)Activator.CreateInstance(type);


                        // Load Plugin information.
                        if (!Regex.IsMatch(aPlugin.PluginVersion, @"\d+\.\d+\.\d+"))
                        {
                            Log("Failed to load plugin " + file + " because the PluginVersion string is incorrect.");
                        }
                        else if (aPlugin.PluginName == "")
                        {
                            Log("Failed to load plugin " + file + " because the PluginName string is empty.");
                        }
                        else if (!Regex.IsMatch(aPlugin.PluginID, @"\{[0-9A-Fa-f]{8}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{4}\-[0-9A-Fa-f]{12}\}"))
                        {
                            Log("Failed to load plugin " + file + " because the PluginID string is not the correct format {00000000-0000-0000-0000-000000000000}.");
                        }
                        else
                        {
                            // Create data folder.
                            try
                            {
                                // Each plugin gets its own folder Data\<PluginID>, the same path
                                // InvokePlugins puts in DataDir.
                                if (!Directory.Exists(Path.Combine(AppDataDir, aPlugin.PluginID)))
                                {
                                    Directory.CreateDirectory(Path.Combine(AppDataDir, aPlugin.PluginID));
                                }
                            }
                            catch
                            {
                                Log("Failed to load plugin " + file + " because the plugin's data folder was not found and cannot be created.");
                                continue;
                            }

                            // Load Utility object.
                            try
                            {
                                // The utility gives the plugin BotInfo, Users and storage and
                                // config managers keyed by its own PluginID, so plugins do not
                                // share stores.
                                var utl = new CowbellUtility(BotInfo, Users, new CowbellStorageManager(aPlugin.PluginID, AppDataDir), new CowbellConfigManager(aPlugin.PluginID, AppDataDir));
                                aPlugin.Utility = utl;
                                plugin = aPlugin;
                            }
                            catch
                            {
                                Log("Failed to load plugin " + file + " because the plugin's config folder or database cannot be initialised.");
                                continue;
                            }

                            // Add Plugin to our inner list.
                            PluginList.Add(aPlugin);
                            LoadedPlugins.Add(aPlugin);

                            foreach (var c in aPlugin.PluginCommands)
                            {
                                Commands.Add(c);
                                // A level attribute on the matching command element in config.xml
                                // overrides the plugin's default level. It is parsed into
                                // CowbellUserLevel ignoring case, and a name that is not a member
                                // makes Enum.Parse throw.
                                var itrNode = Config.Select("//commands/command[@name=\"" + c.Command + "\"]");
                                itrNode.MoveNext();
                                if (itrNode.Current.GetAttribute("level", "") != "")
                                {
                                    c.RequiredUserLevel = (CowbellUserLevel)Enum.Parse(typeof(CowbellUserLevel), itrNode.Current.GetAttribute("level", ""), true);
                                }
                                
                                Log("Loaded command: " + c.Command);
                            }
                            foreach (var set in aPlugin.PluginSettings)
                            {
                                Settings.Add(set);
                                // Settings get the same kind of override, from settings/setting
                                // elements.
                                var itrNode = Config.Select("//settings/setting[@name=\"" + set.SettingName + "\"]");
                                itrNode.MoveNext();
                                if (itrNode.Current.GetAttribute("level", "") != "")
                                {
                                    set.UserLevel = (CowbellUserLevel)Enum.Parse(typeof(CowbellUserLevel), itrNode.Current.GetAttribute("level", ""), true);
                                }
                                Log("Loaded setting: " + set.SettingName);
                            }
                        }
                    }
                }

                return plugin;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// First, each zip in Pending replaces the existing copy of its first DLL in Plugins, after
        /// which the zip is deleted or queued for deletion. Then both plugin lists are cleared and
        /// every DLL in Plugins is loaded. Commands and Settings are only appended to by LoadPlugin
        /// and are not cleared here.
        /// </summary>
        protected void LoadPlugins()
        {
            foreach (string f in Directory.GetFiles(Path.Combine(AppDir, "Pending"), "*.zip"))
            {
                try
                {
                    ZipFile zip = new ZipFile(f);
                    var dlls = zip.SelectEntries("*.dll").ToList();
                    var dll = "";
                    foreach (var part in dlls)
                    {
                        Log("Installing updated plugin " + part.FileName);
                        File.Delete(Path.Combine(PluginDir, part.FileName));
                        part.Extract(PluginDir);
                        dll = part.FileName;
                        break;
                    }

                    try
                    {
                        zip.Dispose();
                        File.Delete(f);
                    }
                    catch
                    {
                        Log("Unable to delete " + f + ".  Adding to delete queue.");
                        FilesToDelete.Add(f);
                    }
                }
                catch (Exception ex)
                {
                    // A zip that fails here stays in Pending, so the next start tries it again.
                    Log(f + " is not valid.  Deleting file.  " + ex.Message + "\r\n" + ex.StackTrace);
                }
            }
            PluginList.Clear();
            LoadedPlugins.Clear();
            foreach (string f in Directory.GetFiles(PluginDir, "*.dll"))
            {

                try
                {
                    Log("Loading " + f + "...");
                    LoadPlugin(f, false);
                }
                catch (Exception ex)
                {
                    // A DLL that fails to load is logged and skipped, and loading goes on with the
                    // remaining files.
                    Log("An exception occurred whilst loading plugin " + f + ": " + ex.Message + ex.StackTrace);
                    
                }
            }
        }

        public void LoadUpgrades()
        {

        }

        /// <summary>
        /// The order matters: the folders and cowbell.cds are checked first, and Config is set
        /// before LoadPlugins because LoadPlugin queries it. Plugins get Startup before the inbox
        /// thread starts and before connecting. Each throw here makes the service fail to start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                Directory.CreateDirectory(Path.Combine(AppDir, "Plugins"));
                Directory.CreateDirectory(Path.Combine(AppDir, "Data"));
                Directory.CreateDirectory(Path.Combine(AppDir, "Inbox"));
                Directory.CreateDirectory(Path.Combine(AppDir, "Pending"));
            }
            catch
            {
                throw new Exception("Unable to create or verify system folders.");
            }

            if (!File.Exists(Path.Combine(AppDataDir, "cowbell.cds")))
            {
                throw new Exception("Unable to locate cowbell.cds in " + AppDataDir);
            }

            var doc = new XPathDocument(Path.Combine(AppDir, "config.xml"));
            var nav = doc.CreateNavigator();
            Config = nav;

            LoadPlugins();

            DeleteTimer.AutoReset = true;
            DeleteTimer.Interval = 30000;

            DeleteTimer.Elapsed += new ElapsedEventHandler(DeleteTimer_Elapsed);
            DeleteTimer.Start();

            try
            {
                // Reads each child of /cowbell/irc by element name. Repeated channel and command
                // elements add up in document order. A non-numeric port or an empty char element
                // throws, and the error is rethrown as a config failure.
                var itr = nav.Select("/cowbell/irc/*");
                while (itr.MoveNext())
                {
                    if (itr.Current.Name == "server")
                    {
                        irc.IrcServer = itr.Current.Value;
                    }
                    if (itr.Current.Name == "port")
                    {
                        irc.IrcPort = itr.Current.ValueAsInt;
                    }
                    if (itr.Current.Name == "nick")
                    {
                        irc.IrcNick = itr.Current.Value;
                    }
                    if (itr.Current.Name == "char")
                    {
                        CommandCharacter = itr.Current.Value[0];
                    }
                    if (itr.Current.Name == "altnick")
                    {
                        irc.IrcAlternateNick = itr.Current.Value;
                    }
                    if (itr.Current.Name == "channel")
                    {
                        irc.AddChannelToJoin(itr.Current.Value);
                        BotInfo.Channels.Add(itr.Current.Value);
                    }
                    if (itr.Current.Name == "command")
                    {
                        StartupCommands.Add(itr.Current.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to load config.xml: " + ex.Message + "\r\n" + ex.StackTrace);
            }

            CowbellEventValues cev = EventValues(string.Empty, string.Empty, CowbellEvents.Startup);
            InvokePlugins(cev);

            // Starts the one-off inbox pass; PluginProcessor handles later ones.
            InboxProcessor.Start();
            // AutoReconnect is set before Connect, so a dropped connection raises OnConnect again,
            // and OnConnect avoids adding its handlers twice.
            irc.AutoReconnect = true;
            irc.Connect();
        }

        /// <summary>
        /// Works on a snapshot, so entries can be removed from the list inside the loop. A
        /// successful delete drops the path, and one that fails stays for the next tick, 30 seconds
        /// later. File.Delete does not throw for a missing file, so a path that no longer exists is
        /// dropped too.
        /// </summary>
        private void DeleteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            foreach (var f in FilesToDelete.ToArray())
            {
                Log("[Delete] Deleting " + f);
                try
                {
                    File.Delete(f);
                    FilesToDelete.Remove(f);
                }
                catch (Exception ex)
                {
                    Log("[Delete] Failed to delete " + f + ". " + ex.Message);
                }
            }
        }

        /// <summary>
        /// OnDisconnect is unhooked first, and plugins get BotQuit before the QUIT is sent.
        /// Stopping the listener ends the QuitMessageServer thread. The log is closed last so that
        /// every earlier step can still write to it.
        /// </summary>
        protected override void OnStop()
        {
            irc.OnDisconnect -= irc_OnDisconnect;
            Log("[Stop] Stopping Cowbell Service");
            try
            {
                Log("[Stop] Invoking plugins for BotQuit event.");
                CowbellEventValues cev = EventValues(string.Empty, string.Empty, CowbellEvents.BotQuit);
                InvokePlugins(cev);
            }
            catch (Exception ex)
            {
                Log("[Stop] BotQuit event failed. " + ex.Message);
            }
            try
            {
                Log("[Stop] Sending Quit message");
                irc.SendRaw("QUIT :" + QuitMessageString);
            }
            catch
            { }

            QuitMessage.Stop();
            Log("[Stop] Closing log file.  Bye!");
            slog.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service name that IrcOutput's Quit handling passes to ServiceController.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Cowbell";
        }
    }
}
