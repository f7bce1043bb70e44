/*
 * A chat-bot plugin that answers a "weather" command with a multi-day forecast and lets each user
 * store a default location through a "mylocation" config setting. The host hands in a utility
 * object through the Utility setter. IrcEvent uses that object's config manager to read and write
 * per-nick locations, with no null check, so the setter must run before any event arrives. A
 * weather request takes its location from the command argument or the stored value, loads forecast
 * XML from a web API, converts Fahrenheit to Celsius, and returns everything as one notice line.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Brarelor.Cowbell;
using System.Net;
using System.IO;

namespace WeatherForecast
{
    public class Plugin : ICowbellPlugin
    {
#region ICowbellPlugin Members

        /// <summary>
        /// Assigned only through the write-only Utility property and stays null until the host sets
        /// it.
        /// </summary>
        CowbellUtility CBUtility;

        public string PluginVersion
        {
            get
            {
                return "1.0.1";
            }
        }

        public string PluginID
        {
            get 
            { 
                return "{B0EA8F18-CB26-41bd-8AF1-5F4C46D7B796}";
            }
        }

        public CowbellUtility Utility
        {
            set
            {
                CBUtility = value;
            }
        }

        public string PluginName
        {
            get 
            { 
                return "Weather";
            }
        }

        public string PluginDescription
        {
            get 
            { 
                return "Weather Reports";
            }
        }

        public string PluginCopyright
        {
            get 
            { 
                return "Selsalia Software 2010";
            }
        }

        List<CowbellPluginSetting> Settings = new List<CowbellPluginSetting>();

        public List<CowbellPluginSetting> PluginSettings
        {
            get 
            {
                // Filled on the first read only, so repeated reads return the same list without
                // duplicate entries.
                if (Settings.Count == 0)
                {
                    Settings.Add(new CowbellPluginSetting("mylocation", "", "Set your default location for weather.", CowbellUserLevel.Operator));
                }

                return Settings;
            }
        }

        List<CowbellCommandDefinition> CommandList = new List<CowbellCommandDefinition>();

        public List<CowbellCommandDefinition> PluginCommands
        {
            get
            {
                // Same lazy fill as the settings list: built once, then the same instance is
                // returned.
                if (CommandList.Count == 0)
                {
                    CommandList.Add(new CowbellCommandDefinition("weather", "", CowbellUserLevel.Operator));
                }

                return CommandList;
            }
        }

        public CowbellEvents HandleEvents
        {
            // IrcEvent branches only on these two event types; any other event gets an empty
            // output.
            get { return CowbellEvents.Command | CowbellEvents.Config; }
        }
        #endregion
        #region Custom Code
        /// <summary>
        /// Opens the URL with WebClient and reads the whole response body as text; the using blocks
        /// dispose the reader and the client even when reading fails.
        /// </summary>
        public string HTTPAsString(string url)
        {
            try
            {
                using (WebClient wc = new WebClient())
                using (StreamReader sr = new StreamReader(wc.OpenRead(url)))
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

        #region ICowbellPlugin Members


        public CowbellOutput IrcEvent(CowbellEventValues Data)
        {
            CowbellOutput opOut = new CowbellOutput();

            if (Data.EventType == CowbellEvents.Config)
            {
                // EventData[0] is the setting name, matched case-insensitively; an optional
                // EventData[1] carries a new value.
                if (Data.EventData[0].ToLower() == "mylocation")
                {
                    if (Data.EventData.Count > 1)
                    {
                        // The key is scoped per nick, so nick "bob" stores under "bob.location"
                        // and users never share a location.
                        CBUtility.ConfigManager.SetValue(Data.Nick + ".location", Data.EventData[1]);
                        opOut.Lines.Add(new CowbellOutputLine("Your current location is now set to " + Data.EventData[1], Data.ReplyTarget, CowbellOutputType.Notice));
                    }
                    else
                    {
                        opOut.Lines.Add(new CowbellOutputLine("Your current location is set to " + CBUtility.ConfigManager.GetValue(Data.Nick + ".location"), Data.ReplyTarget, CowbellOutputType.Notice));
                    }
                }
            }
            if (Data.EventType == CowbellEvents.Command)
            {
                // Unlike the config name, the command word is compared case-sensitively.
                if (Data.EventData[0] == "weather")
                {
                    try
                    {
                        // With no argument, the stored location is appended to the caller's
                        // EventData list, so the code below can always read it as EventData[1].
                        if (Data.EventData.Count == 1)
                        {
                            if (CBUtility.ConfigManager.GetValue(Data.Nick + ".location") != "")
                            {
                                Data.EventData.Add(CBUtility.ConfigManager.GetValue(Data.Nick + ".location"));
                            }
                            else
                            {
                                opOut.Lines.Add(new CowbellOutputLine("You must use !set mylocation to set a location first.", Data.ReplyTarget, CowbellOutputType.Notice));
                                return opOut;
                            }
                        }

                        string ret = "Weather for ";
                        XmlDocument doc = new XmlDocument();
                        XmlReaderSettings readerSettings = new XmlReaderSettings();
                        // With DTDs prohibited, a response containing one fails to load and falls
                        // into the catch below.
                        readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                        // The location text is percent-escaped so it stays one query parameter.
                        using (XmlReader reader = XmlReader.Create("http://www.google.com/ig/api?weather=" + Uri.EscapeDataString(Data.EventData[1]), readerSettings))
                        {
                            doc.Load(reader);
                        }

                        // A response without a city node leaves cityNode null; the resulting
                        // exception is handled by the catch.
                        XmlNode cityNode = doc.SelectSingleNode("//city");
                        ret += cityNode.Attributes["data"].Value + " -- ";

                        XmlNodeList nList = doc.SelectNodes("//forecast_conditions");

                        // Adds one "day: low/high - condition; " segment per forecast_conditions
                        // element, in document order, so the string ends with a trailing "; ".
                        foreach (XmlNode dn in nList)
                        {
                            XmlNode DOW = dn.SelectSingleNode("./day_of_week");
                            ret += DOW.Attributes["data"].Value + ": ";

                            XmlNode LowTemp = dn.SelectSingleNode("./low");
                            XmlNode HighTemp = dn.SelectSingleNode("./high");
                            XmlNode Condition = dn.SelectSingleNode("./condition");

                            // Non-numeric temperature text throws here and ends in the failure
                            // notice.
                            int LowF = Convert.ToInt32(LowTemp.Attributes["data"].Value);
                            int HighF = Convert.ToInt32(HighTemp.Attributes["data"].Value);

                            // The cast to double keeps the fraction before rounding: 50F gives
                            // 18*5/9 = 10, and 75F gives 43*5/9 ≈ 23.89, which rounds to 24.
                            int LowC = (int)Math.Round(((double)(LowF - 32) * 5 / 9), 0);
                            int HighC = (int)Math.Round(((double)(HighF - 32) * 5 / 9), 0);

                            ret += "Low " + LowC + "C / High " + HighC + "C - " + Condition.Attributes["data"].Value + "; ";
                        }

                        opOut.Lines.Add(new CowbellOutputLine(ret, Data.ReplyTarget, CowbellOutputType.Notice));
                    }
                    catch
                    {
                        // Any exception in the try, whether from the network, the XML, a missing
                        // node or a number, discards the partly built text and sends only this
                        // notice.
                        opOut.Lines.Add(new CowbellOutputLine("Unable to query for weather forecast.", Data.ReplyTarget, CowbellOutputType.Notice));
                    }
                }
            }

            // Config events and unrecognised commands return this output with no lines added.
            return opOut;
        }

        #endregion
    }
}
