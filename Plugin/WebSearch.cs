/*
 * Answers a "search" chat command by querying a web search RSS feed and replying with the first
 * result link. The host sets the utility object, reads the command list and the event mask, then
 * calls IrcEvent for each command event. IrcEvent builds the query URL, fetches the feed as text
 * through HTTPAsString, picks a link with XPath and adds exactly one reply line: a result, a
 * no-result notice or an error message.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Collections.Generic;
using Brarelor.Cowbell;

namespace Plugin
{
    public class WebSearch : ICowbellPlugin
    {
        public string PluginVersion { get { return "1.0.0"; } }
        public string PluginName { get { return "Web Search"; } }
        public string PluginDescription { get { return "Search the internet with Yahoo!"; } }
        public string PluginCopyright { get { return ""; } }
        public string PluginID { get { return "{A2D26F89-19C9-49cc-A5ED-508091CB5FEF}"; } }

        #region Private variables
        private CowbellUtility CBUtility;
        private List<CowbellPluginSetting> Settings = new List<CowbellPluginSetting>();
        private List<CowbellCommandDefinition> CommandList = new List<CowbellCommandDefinition>();
        #endregion

        #region Properties
        public CowbellUtility Utility { set { CBUtility = value; } }

        public List<CowbellPluginSetting> PluginSettings
        {
            get
            {
                if (Settings.Count == 0)
                {
                }
                return Settings;
            }
        }

        public List<CowbellCommandDefinition> PluginCommands
        {
            get
            {
                // The list is filled only on the first read and the same instance is returned
                // afterwards, so the command is never added twice.
                if (CommandList.Count == 0)
                {
                    CommandList.Add(new CowbellCommandDefinition("search", "", CowbellUserLevel.User));
                }
                return CommandList;
            }
        }

        public CowbellEvents HandleEvents
        {
            // Only command events are requested, which matches the event type check at the top of
            // IrcEvent.
            get { return CowbellEvents.Command; }
        }
        #endregion

        #region http client

        /// <summary>
        /// HTTPAsString - returns page as a string
        /// </summary>
        public string HTTPAsString(string url)
        {
            try
            {
                // Both the client and the reader are disposed when the block exits, even if
                // ReadToEnd throws. Failures reach the caller, where IrcEvent turns them into a
                // reply line.
                using (System.Net.WebClient client = new System.Net.WebClient())
                using (StreamReader sr = new StreamReader(client.OpenRead(url)))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Core Plugin Functions
        public CowbellOutput IrcEvent(CowbellEventValues Data)
        {
            CowbellOutput Result = new CowbellOutput();

            if (Data.EventType == CowbellEvents.Command)
            {
                // Exactly two entries are required, the command name and the query. A bare
                // "search" or one with extra entries adds no line, so an empty result is returned.
                if (Data.EventData[0] == "search" && Data.EventData.Count == 2)
                {
                    // handle our command
                    try
                    {
                        // The query is percent-encoded, so "c# tips" becomes "c%23%20tips". A null
                        // query is sent as an empty string.
                        string url = "http://search.yahooapis.com/WebSearchService/rss/webSearch.xml?appid=YOUR_APP_ID&query=" + Uri.EscapeDataString(Data.EventData[1] ?? "");
                        string feedData = HTTPAsString(url);
                        // The downloaded text is turned back into UTF-8 bytes because
                        // XmlReader.Create reads from a stream.
                        MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(feedData));
                        // DTDs are ignored and no resolver is set, so the feed cannot pull in
                        // external entities.
                        XPathDocument doc = new XPathDocument(XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }));
                        XPathNavigator navigator = doc.CreateNavigator();
                        // Matches item elements at any depth whose link text does not contain
                        // "yahoo". Only the first match is used.
                        XPathNodeIterator elements = navigator.Select("//item[not(contains(link, 'yahoo'))]");
                        // Null when no item matches, which sends the code to the "nothing found"
                        // reply.
                        XPathNodeIterator link = elements.MoveNext() ? elements.Current.Select("./link") : null;

                        // No item, an item with no link, or an empty link value is reported as
                        // "nothing found" instead of echoing a blank line.
                        if (link != null && link.MoveNext() && link.Current.Value != "")
                        {
                            Result.Lines.Add(new CowbellOutputLine(link.Current.Value, Data.ReplyTarget, CowbellOutputType.Message));
                        }
                        else
                        {
                            Result.Lines.Add(new CowbellOutputLine("I was unable to find anything for you.", Data.ReplyTarget, CowbellOutputType.Message));
                        }
                    }
                    catch (Exception e)
                    {
                        // A download or parse failure becomes a reply carrying the exception
                        // message instead of propagating to the host.
                        Result.Lines.Add(new CowbellOutputLine("An error occurred while searching the internet: " + e.Message, Data.ReplyTarget, CowbellOutputType.Message));
                    }
                }
            }

            return Result;
        }
        #endregion

    }
}
