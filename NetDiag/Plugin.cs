/*
 * Answers two chat commands, ping and nslookup, for a Cowbell host that reads the metadata
 * properties, asks for the command list and then passes each command event to IrcEvent. IrcEvent
 * matches the first token of EventData against the command names and reads its argument from the
 * second token. It runs the network call synchronously and collects replies in one CowbellOutput.
 * Lookup results are addressed to Data.Channel, while lookup failures and all ping replies go to
 * Data.ReplyTarget. The only state built up between calls is the command list, filled on first
 * access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarelor.Cowbell;

namespace NetDiag
{
    public class Plugin : ICowbellPlugin
    {
        private List<CowbellPluginSetting> Settings = new List<CowbellPluginSetting>();
        private List<CowbellCommandDefinition> CommandList = new List<CowbellCommandDefinition>();
        private CowbellUtility CBUtility;

        #region "ICowbellPlugin Members"
        public string PluginName
        {
            get
            {
                return "Network Diagnostics";
            }
        }

        public string PluginVersion
        {
            get
            {
                return "1.0.0";
            }
        }

        public string PluginDescription
        {
            get
            {
                return "Perform pings, nslookups, etc.";
            }
        }

        public string PluginCopyright
        {
            get
            {
                return "Selsalia Software";
            }
        }

        public string PluginID
        {
            get
            {
                return "{5F24BF59-BFDA-4ed0-892F-831815B6CF96}";
            }
        }

        public CowbellUtility Utility
        {
            set
            {
                CBUtility = value;
            }
        }

        public List<CowbellPluginSetting> PluginSettings
        {
            get
            {
                return Settings;
            }
        }

        /// <summary>
        /// The two definitions are added only while the list is empty, so repeated reads return the
        /// same list instance without duplicates; the {cc} token in each usage string is passed to
        /// the host as written.
        /// </summary>
        public List<CowbellCommandDefinition> PluginCommands
        {
            get
            {
                if (CommandList.Count == 0)
                {
                    CommandList.Add(new CowbellCommandDefinition("ping", "{cc}ping hostname/ip [count]", CowbellUserLevel.User));
                    CommandList.Add(new CowbellCommandDefinition("nslookup", "{cc}nslookup hostname/ip [recordtype]", CowbellUserLevel.User));
                }
                return CommandList;
            }
        }

        /// <summary>
        /// Only command events are requested, which matches the single EventType check in IrcEvent.
        /// </summary>
        public CowbellEvents HandleEvents
        {
            get
            {
                return CowbellEvents.Command;
            }
        }

        /// <summary>
        /// Returns an empty CowbellOutput for any other event, for an unknown command, or when a
        /// command arrives with no argument token. Command names are compared after ToLower, so
        /// "PING" and "Ping" both match.
        /// </summary>
        public CowbellOutput IrcEvent(CowbellEventValues Data)
        {
            CowbellOutput Output = new CowbellOutput();
            if (Data.EventType == CowbellEvents.Command)
            {
                if (Data.EventData[0].ToLower() == "nslookup")
                {
                    if (Data.EventData.Count > 1)
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(Data.EventData[1], "[A-Za-z]"))
                        {
                            try
                            {
                                System.Net.IPAddress[] Addrs = System.Net.Dns.GetHostAddresses(Data.EventData[1]);
                                string Addrtxt = "";

                                // Each address is followed by a space, so the reply ends with a
                                // trailing space, and an empty array leaves nothing after the
                                // colon.
                                foreach (System.Net.IPAddress CurrentAddr in Addrs)
                                {
                                    Addrtxt += CurrentAddr.ToString() + " ";
                                }

                                Output.Lines.Add(new CowbellOutputLine("IP Address(es) for " + Data.EventData[1] + ": " + Addrtxt, Data.Channel, CowbellOutputType.Message));
                            }
                            catch
                            {
                                // Any exception from the lookup, such as one for an unknown name,
                                // becomes this one generic reply and its detail is dropped.
                                Output.Lines.Add(new CowbellOutputLine("I couldn't find any information about " + Data.EventData[1], Data.ReplyTarget, CowbellOutputType.Message));
                            }
                        }
                        else
                        {
                            try
                            {
                                // Reverse lookup; only HostName is reported, not aliases or the
                                // entry's address list.
                                System.Net.IPHostEntry HostInfo = System.Net.Dns.GetHostEntry(Data.EventData[1]);
                                Output.Lines.Add(new CowbellOutputLine("Hostname for " + Data.EventData[1] + ": " + HostInfo.HostName, Data.Channel, CowbellOutputType.Message));
                            }
                            catch
                            {
                                // Same generic reply as the forward lookup, again sent to
                                // ReplyTarget rather than Channel.
                                Output.Lines.Add(new CowbellOutputLine("I couldn't find any information about " + Data.EventData[1], Data.ReplyTarget, CowbellOutputType.Message));
                            }
                        }
                    }
                }

                if (Data.EventData[0].ToLower() == "ping")
                {
                    if (Data.EventData.Count > 1)
                    {
                        int PingCount = 4;
                        string Host = Data.EventData[1];

                        // The host and an optional count arrive together in one argument,
                        // separated by a space. For "host 7" the count is 7. A non-numeric or
                        // non-positive second token keeps the default of 4.
                        if (Data.EventData[1].Contains(' '))
                        {
                            // Only the first two tokens are read, so "host 3 extra" pings host
                            // three times and ignores the rest; a double space gives an empty
                            // second token, which fails to parse and keeps 4.
                            string[] Ary = Data.EventData[1].Split(' ');
                            int ParsedCount;
                            if (int.TryParse(Ary[1], out ParsedCount) && ParsedCount > 0)
                            {
                                PingCount = ParsedCount;
                            }
                            Host = Ary[0];
                        }

                        // The cap runs after parsing, so "host 25" pings 10 times.
                        if (PingCount > 10)
                        {
                            PingCount = 10;
                        }

                        try
                        {
                            int TotalTime = 0;
                            int PacketCount = 0;
                            string Status = "";
                            int Pings = 0;

                            while (Pings < PingCount)
                            {
                                // A new Ping object is created and disposed for each send, and
                                // each Send blocks until a reply or timeout, so a 10-ping request
                                // holds the caller for up to ten round trips.
                                using (System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping())
                                {
                                    System.Net.NetworkInformation.PingReply reply = pingSender.Send(Host);
                                    // The status kept is that of the last reply only, and the packet
                                    // count goes up only for replies that came back.
                                    TotalTime = TotalTime + (int)reply.RoundtripTime;
                                    if (reply.Status == System.Net.NetworkInformation.IPStatus.Success) PacketCount++;
                                    Status = reply.Status.ToString();
                                    Pings++;
                                }
                            }

                            // The average divides total time by the requested count, not by
                            // replies received. For times of 10, 11, 12 and 13 ms over 4 pings, 46
                            // / 4 = 11.5, which floors to 11ms.
                            Output.Lines.Add(new CowbellOutputLine("Ping Response for " + Host + ": " + Status + "; Avg Roundtrip: " + Math.Floor((double)TotalTime / PingCount) + "ms; Packets returned " + PacketCount + " of " + PingCount, Data.ReplyTarget, CowbellOutputType.Message));
                        }
                        catch (Exception Ex)
                        {
                            // An exception from any Send, for example on a name that does not
                            // resolve, ends the loop, and the counts gathered so far are not
                            // reported.
                            Output.Lines.Add(new CowbellOutputLine("Error (" + Host + "): " + Ex.Message, Data.ReplyTarget, CowbellOutputType.Message));
                        }
                    }
                }
            }
            return Output;
        }
        #endregion
    }
}
