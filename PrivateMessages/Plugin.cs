/*
 * Keeps private messages between IRC users: stored in a "private_messages" table through the
 * host's storage manager, and mirrored in the in-memory Messages list. IrcEvent handles four event
 * kinds. Config events store or show the SMTP server and sender address. Startup reloads those
 * settings and every stored row into memory. Command events run pmsend, pmread, pmlist, pmsearch
 * and pmforward. Join events count unread messages for the joining nick. The command branches read
 * from the table, while the Join count uses only the in-memory list, so sending and marking read
 * update both. Utility must be set before Config, Startup or Command events arrive, since those
 * branches reach the config and storage managers through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarelor.Cowbell;
using System.Data;
using System.Net.Mail;

namespace PrivateMessages
{
    public class Plugin : ICowbellPlugin
    {
        public string PluginVersion { get { return "1.0.1"; } }
        public string PluginID { get { return "{38553A7F-32B1-4076-82E1-28618131BD31}"; } }
        public string PluginName { get { return "Private Messages"; } }
        public string PluginDescription { get { return "Leave private messages for people"; } }
        public string PluginCopyright { get { return "Example Labs 2010"; } }

        /// <summary>
        /// Cached copies of the SMTP server and sender address. They start empty and are filled
        /// from config at Startup or by a Config command. Email forwarding in pmforward is refused
        /// while either one is empty.
        /// </summary>
        public string SMTP = string.Empty;
        public string SMTPFrom = string.Empty;

        private CowbellUtility CBUtility;
        public CowbellUtility Utility
        {
            set
            {
                this.CBUtility = value;
            }
        }

        /// <summary>
        /// In-memory copy of the messages. Startup fills it from the table, pmsend and pmforward
        /// append to it, and the pmread paths set Read flags on it. The Join handler counts unread
        /// messages from this list alone.
        /// </summary>
        public List<PM> Messages = new List<PM>();
        /// <summary>
        /// This counter is static, so every plugin instance shares it. Each PM takes its ID from it
        /// independently of the msg_id column that the commands query.
        /// </summary>
        public static int MessageID = 1;

        /// <summary>
        /// A message as held in memory. Read starts false, and the Startup load overwrites SentDate
        /// and Read with the stored values after construction.
        /// </summary>
        public class PM
        {
            public string ToNick;
            public string Message;
            public string SentBy;
            public DateTime SentDate;
            public string Channel;
            public int ID;
            public bool Read = false;

            public PM(string to, string msg, string sentby, string chan)
            {
                ToNick = to;
                Message = msg;
                SentBy = sentby;
                SentDate = DateTime.Now;
                Channel = chan;
                // Post-increment: the first PM gets 1 and leaves the counter at 2, the next gets
                // 2, and so on.
                ID = MessageID++;
            }
        }

        private List<CowbellPluginSetting> Settings = new List<CowbellPluginSetting>();
        public List<CowbellPluginSetting> PluginSettings
        {
            get
            {
                // The list is filled on the first read only, so later reads never add the two SMTP
                // settings twice. Both settings default to empty and require Operator level.
                if (Settings.Count == 0)
                {
                    Settings.Add(new CowbellPluginSetting("pmsmtp", "", "The SMTP Server used to forward Private Messages", CowbellUserLevel.Operator));
                    Settings.Add(new CowbellPluginSetting("pmsmtpfrom", "", "The SMTP From address used to forward Private Messages", CowbellUserLevel.Operator));
                }

                return Settings;
            }
        }


        private List<CowbellCommandDefinition> CommandList = new List<CowbellCommandDefinition>();
        public List<CowbellCommandDefinition> PluginCommands
        {
            get
            {
                // The list is filled on the first read only. All five commands require Voice
                // level.
                if (CommandList.Count == 0)
                {
                    CommandList.Add(new CowbellCommandDefinition("pmsend", "Send a private message to a user", CowbellUserLevel.Voice));
                    CommandList.Add(new CowbellCommandDefinition("pmread", "Read any unread messages (pass 'all' as parameter to mark all messages as read)", CowbellUserLevel.Voice));
                    CommandList.Add(new CowbellCommandDefinition("pmlist", "Read all your messages", CowbellUserLevel.Voice));
                    CommandList.Add(new CowbellCommandDefinition("pmforward", "Forward messages on to other users or email addresses", CowbellUserLevel.Voice));
                    CommandList.Add(new CowbellCommandDefinition("pmsearch", "Search your message inbox for a particular word or phrase", CowbellUserLevel.Voice));
                }
                return CommandList;
            }
        }

        public CowbellEvents HandleEvents
        {
            get
            {
                // The flags are combined with bitwise OR, so the host sends all four event kinds
                // here. IrcEvent then tests EventType against each kind separately.
                return
                    CowbellEvents.Startup | 
                    CowbellEvents.Join |
                    CowbellEvents.Command |
                    CowbellEvents.Config;
            }
        }

        /// <summary>
        /// Turns null into an empty string and doubles each single quote, the SQL form of a quote
        /// inside a single-quoted literal. This lets the filters below place user text between
        /// quotes. For example, O'Neil becomes O''Neil.
        /// </summary>
        private static string EscapeValue(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        public CowbellOutput IrcEvent(CowbellEventValues cev)
        {
            CowbellOutput cow = new CowbellOutput();

            // One try block covers every branch, so any exception becomes raw output lines instead
            // of reaching the host.
            try
            {
                if (cev.EventType == CowbellEvents.Config)
                {
                    // EventData[0] holds the setting name and the optional EventData[1] holds the
                    // new value. With no value, the current setting is only shown as a notice.
                    if (cev.EventData[0].ToLower() == "pmsmtp")
                    {
                        if (cev.EventData.Count > 1)
                        {
                            // The value is stored under the key "SMTP", not under the setting name
                            // "pmsmtp". Startup reads the same key, so the two must stay matched.
                            // The reply reads the value back from config rather than echoing the
                            // input.
                            CBUtility.ConfigManager.SetValue("SMTP", cev.EventData[1]);
                            cow.Lines.Add(new CowbellOutputLine("SMTP Server set to: " + CBUtility.ConfigManager.GetValue("SMTP"), cev.ReplyTarget, CowbellOutputType.Notice));
                            // Updating the field as well lets pmforward use the new server right
                            // away, not only after the next Startup.
                            this.SMTP = cev.EventData[1];
                        }
                        else
                        {
                            cow.Lines.Add(new CowbellOutputLine("SMTP Server: " + CBUtility.ConfigManager.GetValue("SMTP"), cev.ReplyTarget, CowbellOutputType.Notice));
                        }
                    }

                    if (cev.EventData[0].ToLower() == "pmsmtpfrom")
                    {
                        if (cev.EventData.Count > 1)
                        {
                            // Stored under the key "SMTPFrom", which is the same key Startup reads
                            // back.
                            CBUtility.ConfigManager.SetValue("SMTPFrom", cev.EventData[1]);
                            cow.Lines.Add(new CowbellOutputLine("SMTP From Address set to: " + CBUtility.ConfigManager.GetValue("SMTPFrom"), cev.ReplyTarget, CowbellOutputType.Notice));
                            this.SMTPFrom = cev.EventData[1];
                        }
                        else
                        {
                            cow.Lines.Add(new CowbellOutputLine("SMTP From: " + CBUtility.ConfigManager.GetValue("SMTPFrom"), cev.ReplyTarget, CowbellOutputType.Notice));
                        }
                    }
                }

                if (cev.EventType == CowbellEvents.Startup)
                {
                    // SET ANY CONFIGS ON THIS EVENT
                    this.SMTP = CBUtility.ConfigManager.GetValue("SMTP");
                    this.SMTPFrom = CBUtility.ConfigManager.GetValue("SMTPFrom");

                    // Every row is loaded regardless of recipient or read state. Each PM built
                    // here still draws a new ID from MessageID.
                    DataTable dt = this.CBUtility.StorageManager.GetRecords("private_messages");
                    foreach (DataRow dr in dt.Rows)
                    {
                        PM pm = new PM(dr["msg_to"].ToString(), dr["msg_data"].ToString(), dr["msg_from"].ToString(), dr["msg_channel"].ToString());
                        pm.SentDate = (DateTime)dr["msg_date"];
                        // Any msg_read text other than "0" marks the message as read in memory.
                        pm.Read = dr["msg_read"].ToString() != "0";
                        Messages.Add(pm);
                    }
                }

                if (cev.EventType == CowbellEvents.Command)
                {
                    // The command word is compared exactly here, without lowercasing. The filter
                    // matches the caller's lowercased nick and places the term between %
                    // wildcards, so it may occur anywhere in the message text.
                    if (cev.EventData[0] == "pmsearch" && cev.EventData.Count > 1)
                    {
                        DataTable dt = this.CBUtility.StorageManager.GetRecords("private_messages", " msg_to = '" + EscapeValue(cev.Nick.ToLower()) + "' AND msg_data LIKE '%" + EscapeValue(cev.EventData[1]) + "%'");
                        int index = 0;
                        foreach (DataRow dr in dt.Rows)
                        {
                            // The ID is padded to 5 characters and the sender to 12, which lines
                            // up under the header inserted below. Message text is cut to its first
                            // 90 characters.
                            string line = dr["msg_id"].ToString().PadRight(5) + " ";
                            line += dr["msg_from"].ToString().PadRight(12) + " ";

                            if (dr["msg_data"].ToString().Length > 90)
                            {
                                line += dr["msg_data"].ToString().Substring(0, 90);
                            }
                            else
                            {
                                line += dr["msg_data"].ToString();
                            }

                            cow.Lines.Add(new CowbellOutputLine(line, cev.Nick, CowbellOutputType.Message));

                            index++;
                            // After the 15th row, if more rows exist, a summary line ends the
                            // output. For 20 matches, 15 rows print, followed by "...and 5 more".
                            if (index >= 15 && dt.Rows.Count > 15)
                            {
                                cow.Lines.Add(new CowbellOutputLine("...and " + (dt.Rows.Count - 15) + " more", cev.Nick, CowbellOutputType.Message));
                                break;
                            }
                        }

                        if (cow.Lines.Count > 0)
                        {
                            // Both inserts go to index 0, so the header ends up above the divider.
                            // They run only when a row was printed, so a search with no matches
                            // gives no reply.
                            cow.Lines.Insert(0, new CowbellOutputLine("--------------------------", cev.Nick, CowbellOutputType.Message));
                            cow.Lines.Insert(0, new CowbellOutputLine("ID    From         Message", cev.Nick, CowbellOutputType.Message));
                        }
                    }

                    if ((cev.EventData[0] == "pmread") || (cev.EventData[0] == "pmlist"))
                    {

                        // With no argument, both commands list messages. With exactly one
                        // argument, "all" marks everything read and anything else is read as a
                        // message ID. Two or more arguments produce nothing.
                        if (cev.EventData.Count == 1)
                        {
                            // list messages
                            DataTable dt = this.CBUtility.StorageManager.GetRecords("private_messages", " msg_to = '" + EscapeValue(cev.Nick.ToLower()) + "'");

                            int i = 0;
                            // For pmread, total counts only rows whose msg_read is not "1",
                            // matching the rows that pmread goes on to show. pmlist counts every
                            // row.
                            int total = cev.EventData[0].ToLower() == "pmread" ? dt.Rows.Cast<DataRow>().Count(r => r["msg_read"].ToString() != "1") : dt.Rows.Count;
                            foreach (DataRow dr in dt.Rows)
                            {
                                if (cev.EventData[0].ToLower() == "pmread")
                                {
                                    if (dr["msg_read"].ToString() == "1")
                                    {
                                        continue;
                                    }
                                }

                                DateTime sendTime = (DateTime)dr["msg_date"];
                                TimeSpan ts = System.DateTime.Now - sendTime;

                                // Messages 30 days old or older are left out of the output but
                                // still advance i. They therefore count toward the 15-row cap and
                                // the "more" figure.
                                if (ts.TotalDays < 30)
                                {
                                    string line = dr["msg_id"].ToString().PadRight(5) + " ";
                                    line += dr["msg_from"].ToString().PadRight(12) + " ";

                                    if (dr["msg_data"].ToString().Length > 90)
                                    {
                                        line += dr["msg_data"].ToString().Substring(0, 90);
                                    }
                                    else
                                    {
                                        line += dr["msg_data"].ToString();
                                    }
                                    cow.Lines.Add(new CowbellOutputLine(line, cev.Nick, CowbellOutputType.Message));
                                }

                                i++;
                                // With a total of 18, the loop stops after the 15th counted row
                                // and adds "...and 3 more".
                                if (i >= 15 && total > 15)
                                {
                                    cow.Lines.Add(new CowbellOutputLine("...and " + (total - 15) + " more", cev.Nick, CowbellOutputType.Message));
                                    break;
                                }
                            }

                            if (cow.Lines.Count > 0)
                            {
                                cow.Lines.Insert(0, new CowbellOutputLine("--------------------------", cev.Nick, CowbellOutputType.Message));
                                cow.Lines.Insert(0, new CowbellOutputLine("ID    From         Message", cev.Nick, CowbellOutputType.Message));

                            }
                            else
                            {
                                // Reached when no line was printed: there are no messages, all are
                                // read for pmread, or all are 30 or more days old.
                                cow.Lines.Add(new CowbellOutputLine("You have no unread messages.  Try " + cev.CommandCharacter + "pmlist to read previously read messages.", cev.Nick, CowbellOutputType.Message));
                            }
                        }
                        else if (cev.EventData.Count == 2)
                        {
                            // handle single key numbers
                            if (cev.EventData[1] == "all")
                            {
                                DataTable dt2 = this.CBUtility.StorageManager.GetRecords("private_messages", " msg_to = '" + EscapeValue(cev.Nick.ToLower()) + "'");

                                foreach (DataRow dr in dt2.Rows)
                                {
                                    // Every stored message to the caller is flagged read and
                                    // saved. The matching in-memory PMs are then flagged too, so
                                    // the Join check stops counting them.
                                    dr["msg_read"] = 1;
                                }

                                this.CBUtility.StorageManager.SaveRecords("private_messages", dt2);
                                foreach (PM pm in Messages)
                                {
                                    if (pm.ToNick.ToLower() == cev.Nick.ToLower()) pm.Read = true;
                                }

                                cow.Lines.Add(new CowbellOutputLine("Your messages have been marked as read.  Use " + cev.CommandCharacter + "pmlist or " + cev.CommandCharacter + "pmsearch to accesss them.", cev.Nick, CowbellOutputType.Message));

                            }
                            else
                            {
                                int msgId;
                                // A non-numeric argument leaves msgId at 0, and the lookup then
                                // uses msg_id = 0. The numeric value is inserted without quotes.
                                int.TryParse(cev.EventData[1], out msgId);
                                // The msg_to filter restricts the lookup to the caller's own
                                // messages, so another user's ID returns no row.
                                DataTable dt2 = this.CBUtility.StorageManager.GetRecords("private_messages", " msg_to = '" + EscapeValue(cev.Nick.ToLower()) + "' AND msg_id = " + msgId);
                                foreach (DataRow dr in dt2.Rows)
                                {
                                    cow.Lines.Add(new CowbellOutputLine("From: " + dr["msg_from"].ToString() + " on: " + dr["msg_date"].ToString(), cev.Nick, CowbellOutputType.Message));
                                    cow.Lines.Add(new CowbellOutputLine(dr["msg_data"].ToString(), cev.Nick, CowbellOutputType.Message));
                                    dr["msg_read"] = 1;
                                    // Stored rows and in-memory PMs share no ID. The first unread
                                    // PM with the same recipient, sender and text is therefore the
                                    // one marked read.
                                    PM read = Messages.FirstOrDefault(pm => !pm.Read && pm.ToNick.ToLower() == cev.Nick.ToLower() && pm.SentBy == dr["msg_from"].ToString() && pm.Message == dr["msg_data"].ToString());
                                    if (read != null) read.Read = true;
                                    break;
                                }
                                // The table is saved even when no row matched. Only the first
                                // matching row is shown and flagged.
                                this.CBUtility.StorageManager.SaveRecords("private_messages", dt2);
                            }
                        }
                    }

                    if (cev.EventType == CowbellEvents.Command && cev.EventData[0] == "pmforward" && cev.EventData.Count > 1)
                    {
                        // The argument is split at the first space only. "12 bob" gives ID 12 and
                        // target "bob". A target containing '@' is treated as an email address;
                        // any other target is treated as a nick.
                        string[] data = cev.EventData[1].Split(new char[] { ' ' }, 2);

                        string fromuser = "";
                        string umessage = "";

                        if (data.Length > 1)
                        {
                            int msgId;
                            int.TryParse(data[0], out msgId);
                            DataTable dt2 = this.CBUtility.StorageManager.GetRecords("private_messages", " msg_to = '" + EscapeValue(cev.Nick.ToLower()) + "' AND msg_id = " + msgId);
                            foreach (DataRow dr in dt2.Rows)
                            {
                                fromuser = dr["msg_from"].ToString();
                                umessage = dr["msg_data"].ToString();
                                break;
                            }
                        }

                        // An empty fromuser after the lookup means no row matched this caller and
                        // ID. A single-word argument skips the lookup and falls through every
                        // branch without a reply.
                        if (data.Length > 1 && fromuser == "")
                        {
                            cow.Lines.Add(new CowbellOutputLine("That message does not exist.", cev.Nick, CowbellOutputType.Message));
                        }
                        else if (data.Length > 1 && data[1].Contains('@'))
                        {
                            // Both the server and the sender address must be set. Mail goes from
                            // SMTPFrom to the typed address through the host named in SMTP.
                            if ((SMTP != string.Empty) && (SMTPFrom != string.Empty))
                            {
                                try
                                {
                                    using (MailMessage mail = new MailMessage(SMTPFrom, data[1]))
                                    {
                                        mail.Subject = "IRC Private Message from " + fromuser;
                                        mail.Body = "Private Message from " + fromuser;
                                        mail.Body = mail.Body + "\r\n\r\n" + umessage;

                                        using (SmtpClient client = new SmtpClient(SMTP))
                                        {
                                            client.Send(mail);
                                        }
                                    }

                                    cow.Lines.Add(new CowbellOutputLine("Your message has been forwarded to " + data[1], cev.ReplyTarget, CowbellOutputType.Notice));
                                }
                                catch (Exception ex)
                                {
                                    // The exception text is included so the caller can see why
                                    // sending failed.
                                    cow.Lines.Add(new CowbellOutputLine("Your message has not been forwarded to " + data[1] + " because: " + ex.Message, cev.ReplyTarget, CowbellOutputType.Notice));
                                }
                            }
                            else
                            {
                                cow.Lines.Add(new CowbellOutputLine("A controller must first set the SMTP server before you can forward messages to email addreses.", cev.ReplyTarget, CowbellOutputType.Notice));
                            }
                        }
                        else if (data.Length > 1 && !data[1].Contains('@'))
                        {
                            // forward on user's message
                            // pmforward id username
                            DataTable dtRecords = this.CBUtility.StorageManager.GetSchema("private_messages");
                            // The row values are positional, so they must stay in the column order
                            // that GetSchema returns. pmsend uses the same layout.
                            dtRecords.Rows.Add("0", data[1], fromuser, cev.Channel, umessage, System.DateTime.Now, false, false);
                            this.CBUtility.StorageManager.SaveRecords("private_messages", dtRecords);
                            Messages.Add(new PM(data[1].ToLower(), umessage, fromuser, cev.Channel));

                            cow.Lines.Add(new CowbellOutputLine("Your private message has been forwarded.", cev.Nick, CowbellOutputType.Message));
                            // The second line is addressed to the target nick, so that user is
                            // told about the forwarded message.
                            cow.Lines.Add(new CowbellOutputLine("You have a new private message from " + cev.Nick + ".  Use " + cev.CommandCharacter + "pmread or " + cev.CommandCharacter + "pmlist to view it.", data[1], CowbellOutputType.Message));
                        }
                    }

                    // Requires a target and a message separated by a space. Trim keeps a trailing
                    // space alone from qualifying. "bob hi there" gives toUser "bob" and message
                    // "hi there", because the split stops after the first space.
                    if (cev.EventType == CowbellEvents.Command && cev.EventData[0] == "pmsend" && cev.EventData.Count > 1 && cev.EventData[1].Trim().Contains(' '))
                    {                
                        string[] data = cev.EventData[1].Split(new char[] { ' ' }, 2);

                        string toUser = data[0];
                        string message = data[1];                        

                        // add to mem
                        Messages.Add(new PM(toUser, message, cev.Nick, cev.Channel));

                        // log
                        if (this.CBUtility.StorageManager == null)
                        {
                            cow.Lines.Add(new CowbellOutputLine("StorageMgr is null", cev.Channel, CowbellOutputType.Raw));
                        }
                        DataTable dtRecords = this.CBUtility.StorageManager.GetSchema("private_messages");
                        // The recipient is stored lowercased, which matches the lowercased nick
                        // that the pmread, pmlist, pmsearch and pmforward filters use.
                        dtRecords.Rows.Add("0", toUser.ToLower(), cev.Nick, cev.Channel, message, System.DateTime.Now, false, false);
                        this.CBUtility.StorageManager.SaveRecords("private_messages", dtRecords);
                            
                        cow.Lines.Add(new CowbellOutputLine("Your private message has been recorded.", cev.Nick, CowbellOutputType.Message));
                        // This line goes to the recipient nick rather than the sender.
                        cow.Lines.Add(new CowbellOutputLine("You have a new private message from " + cev.Nick + ".  Use " + cev.CommandCharacter + "pmread or " + cev.CommandCharacter + "pmlist to view it.", toUser, CowbellOutputType.Message));
                    }
                }

                if (cev.EventType == CowbellEvents.Join)
                {
                    // Counts unread in-memory messages addressed to this nick in the joined
                    // channel only, comparing nicks without regard to case or surrounding spaces.
                    // One notice is sent however many messages are found.
                    int i = 0;
                    foreach (PM pm in Messages)
                    {
                        if (pm.Channel == cev.Channel)
                        {
                            if (pm.ToNick.ToLower().Trim() == cev.Nick.ToLower().Trim() && !pm.Read)
                            {
                                i++;
                            }
                        }
                    }
                    if (i > 0)
                    {
                        cow.Lines.Add(new CowbellOutputLine("You have a new private messages. Use !pmread to view them.", cev.Nick, CowbellOutputType.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message and each stack trace line are sent as Raw lines to the
                // event's channel.
                cow.Lines.Add(new CowbellOutputLine(ex.Message, cev.Channel, CowbellOutputType.Raw));
                foreach (string str in ex.StackTrace.Split('\n'))
                {
                    cow.Lines.Add(new CowbellOutputLine(str, cev.Channel, CowbellOutputType.Raw));
                }
            }

            return cow;
        }

    }
}
