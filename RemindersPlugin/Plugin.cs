/*
 * Runs an IRC bot plugin that stores timed reminders, announces them when due, and repeats an
 * announcement later if its target nick was absent or idle. Everything passes through IrcEvent.
 * Startup reloads future reminders from the "reminders" storage table. Timer fires reminders whose
 * minute has come and may park them in the two repeat queues. PrivMsg and Join record activity and
 * drain those queues, while Command creates reminders and answers queries. Fired reminders are
 * deleted from storage and memory only at the end of the call, so Utility must be set before any
 * event that uses storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarelor.Cowbell;
using System.Data;
namespace RemindersPlugin
{
    public class Plugin : ICowbellPlugin
    {
        /// <summary>
        /// Host services set through Utility, used for storage access and channel nick lists.
        /// </summary>
        private CowbellUtility CBUtility;
        /// <summary>
        /// Reminders that fired while their nick was not in the channel's nick list; Join replays
        /// them.
        /// </summary>
        public List<Reminder> NotPresentReminders = new List<Reminder>();
        /// <summary>
        /// Reminders that fired while their nick had been silent over 30 minutes; the next PrivMsg
        /// from that nick replays them, and a Join clears them.
        /// </summary>
        public List<Reminder> NotActiveReminders = new List<Reminder>();
        /// <summary>
        /// Last message time per lower-cased "channel.nick" key, filled by PrivMsg and read by
        /// Timer.
        /// </summary>
        public Dictionary<string, DateTime> Activity = new Dictionary<string, DateTime>();


        public string AppDir = "";
        /// <summary>
        /// Pending reminders, scanned on every Timer event and counted by remindstats.
        /// </summary>
        private List<Reminder> Reminders = new List<Reminder>();
        private Dictionary<string, DateTime> LastSpoke = new Dictionary<string, DateTime>();
        private Dictionary<string, List<string>> NickLists = new Dictionary<string,List<string>>();
        public string PluginVersion
        {
            get { return "1.0.0"; }
            
        }

        public string PluginID
        {
            get { return "{6B579E74-35AF-405c-B8FE-4C4730D3352F}"; }
            
        }

        public CowbellUtility Utility
        {
            set { CBUtility = value; }
        }

        public string PluginName
        {
            get
            {
                return "Reminder";
            }
        }

        public string PluginDescription
        {
            get
            {
                return "Sets and announces reminders.";
            }
        }

        public string PluginCopyright
        {
            get
            {
                return "Selsalia Software 2009";
            }
        }


        /// <summary>
        /// Compares strings ignoring case by lower-casing both, and hashes by length so that "Bob"
        /// and "bob" share a bucket (both hash to 3).
        /// </summary>
        public class LowerCaseComparer : IEqualityComparer<string>
        {   
            public bool Equals(string a, string b)
            {
                return b.ToLower() == a.ToLower();
            }
            public int GetHashCode(string a)
            {
                return a.Length;
            }
        }

        /// <summary>
        /// One reminder; id is the storage key used when deleting the row after the reminder fires.
        /// </summary>
        public class Reminder
        {
            public CowbellUser User;
            public string RemindString;
            public bool Private;
            public DateTime RemindTime;
            public string Channel;
            public int id;

            public Reminder(int id, DateTime tm, CowbellUser u, string remind, bool pvt, string chnl)
            {
                this.id = id;
                User = u;
                RemindString = remind;
                Private = pvt;
                RemindTime = tm;
                Channel = chnl;
            }
        }

        List<CowbellPluginSetting> Settings = new List<CowbellPluginSetting>();
        List<CowbellCommandDefinition> CommandList = new List<CowbellCommandDefinition>();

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

        /// <summary>
        /// Builds the three command definitions on first access; later calls return the same list.
        /// </summary>
        public List<CowbellCommandDefinition> PluginCommands
        {
            get
            {
                if (CommandList.Count == 0)
                {
                    CommandList.Add(new CowbellCommandDefinition("remind", "Set a reminder: {cc}remind <time> <message>", CowbellUserLevel.User));
                    CommandList.Add(new CowbellCommandDefinition("time", "Outputs the current time.", CowbellUserLevel.User));
                    CommandList.Add(new CowbellCommandDefinition("remindstats", "Outputs some statistics about reminders", CowbellUserLevel.Manager));
                }
                return CommandList;
            }
        }

        public CowbellEvents HandleEvents
        {
            get
            {
                // Startup triggers loading from storage, Timer fires due reminders, and PrivMsg
                // and Join drive the repeat queues.
                return (CowbellEvents.Command | CowbellEvents.Join | CowbellEvents.Timer | CowbellEvents.Startup | CowbellEvents.PrivMsg);
            }
        }


        /// <summary>
        /// Handles one host event and returns the lines to send, which may be empty; each event
        /// type runs its own block, and the shared cleanup runs last.
        /// </summary>
        public CowbellOutput IrcEvent(CowbellEventValues cev)
        {
            CowbellOutput mylines = new CowbellOutput();
            List<Reminder> remind = new List<Reminder>();

            // Stays empty when the event has no user; the Timer block reassigns it for each due
            // reminder.
            string ChNick = "";
            if (cev.User != null)
                ChNick = cev.Channel.ToLower() + "." + cev.User.Nick.ToLower();

            if (cev.EventType == CowbellEvents.Startup)
            {
                // restore reminders from storage:
                DataTable dt = CBUtility.StorageManager.GetRecords("reminders");
                foreach (DataRow dr in dt.Rows)
                {
                    // Only reminders still in the future are loaded, and past rows are left in
                    // storage; reloaded reminders get Private false and a user built from the
                    // stored nick alone.
                    if (System.DateTime.Now < System.DateTime.Parse(dr["rem_time"].ToString()))
                    {
                        mylines.Lines.Add(new CowbellOutputLine("Loading reminder from database: " + dr["rem_id"].ToString(), "", CowbellOutputType.Debug));
                        Reminders.Add(new Reminder(Convert.ToInt32(dr["rem_id"].ToString()), System.DateTime.Parse(dr["rem_time"].ToString()), new CowbellUser(dr["rem_user"].ToString()), dr["rem_reminder"].ToString(), false, dr["rem_channel"].ToString()));
                    }
                }
            }

            if (cev.EventType == CowbellEvents.Timer)
            {
                foreach (Reminder r in Reminders)
                {
                    // Matches on date, hour and minute, so a reminder for 14:05:40 fires on any
                    // tick from 14:05:00 to 14:05:59; removing it at the end of the call stops a
                    // second tick in that minute from firing it again.
                    if (System.DateTime.Now.Date == r.RemindTime.Date && System.DateTime.Now.Hour == r.RemindTime.Hour && System.DateTime.Now.Minute == r.RemindTime.Minute)
                    {
                        ChNick = r.Channel.ToLower() + "." + r.User.Nick.ToLower();
                        mylines.Lines.Add(new CowbellOutputLine("\u0002Attention:\x02 " + r.User.Nick + ": " + r.RemindString, r.Channel, CowbellOutputType.Message));
                        // Collected rather than removed, because removing from Reminders inside
                        // this foreach would break the enumeration.
                        remind.Add(r);

                        // Presence is checked case-insensitively against the channel's current
                        // nick list.
                        if (!(CBUtility.UserManager.GetNickList(r.Channel).Contains(r.User.Nick, new LowerCaseComparer())))
                        {
                            NotPresentReminders.Add(r);
                            mylines.Lines.Add(new CowbellOutputLine("This event will occur again when " + r.User.Nick + " is present.", r.Channel, CowbellOutputType.Message));
                        }

                        // A nick that has not spoken since start has no entry and is never treated
                        // as idle; if the last message was at 14:00 and the reminder fires at
                        // 14:31, the diff of 31 minutes exceeds 30 and it is queued. A reminder
                        // can sit in both queues.
                        if (Activity.ContainsKey(ChNick))
                        {
                            TimeSpan diff = System.DateTime.Now - Activity[ChNick];
                            if (diff.TotalMinutes > 30)
                            {
                                NotActiveReminders.Add(r);
                                mylines.Lines.Add(new CowbellOutputLine("This event will occur again when " + r.User.Nick + " is active.", r.Channel, CowbellOutputType.Message));
                            }
                        }
                    }
                }
            }

            if (cev.EventType == CowbellEvents.PrivMsg)
            {
                // Lower-cases the whole key so it matches the ChNick format used by Timer.
                string ActivityKey = (cev.Channel + "." + cev.Nick).ToLower();
                if (Activity.ContainsKey(ActivityKey))
                {
                    Activity[ActivityKey] = System.DateTime.Now;
                }
                else
                {
                    Activity.Add(ActivityKey, System.DateTime.Now);
                }

                List<Reminder> InactiveReminds = new List<Reminder>();
                foreach (Reminder r in NotActiveReminders)
                {
                    // Nick match here is case-sensitive and the channel is not checked, so a
                    // message in any channel releases the reminder.
                    if (r.User.Nick == cev.Nick)
                    {
                        mylines.Lines.Add(new CowbellOutputLine("\u0002Attention:\x02 " + r.User.Nick + ": " + r.RemindString, r.Channel, CowbellOutputType.Message));
                        InactiveReminds.Add(r);
                    }
                }

                // Removal happens after the loop to avoid changing NotActiveReminders while
                // enumerating it.
                foreach (Reminder r in InactiveReminds)
                {
                    NotActiveReminders.Remove(r);
                }
            }
            

            if (cev.EventType == CowbellEvents.Join)
            {
                List<Reminder> PresenceReminds = new List<Reminder>();
                foreach (Reminder r in NotPresentReminders)
                {
                    // Case-insensitive match; the channel is not compared.
                    if (r.User.Nick.ToLower() == cev.Nick.ToLower())
                    {
                        mylines.Lines.Add(new CowbellOutputLine("\u0002Attention:\x02 " + r.User.Nick + ": " + r.RemindString, r.Channel, CowbellOutputType.Message));
                        PresenceReminds.Add(r);
                    }
                }

                foreach (Reminder r in PresenceReminds)
                {
                    NotPresentReminders.Remove(r);
                    // Also drops the reminder from the idle queue so the next message does not
                    // announce it a third time.
                    if (NotActiveReminders.Contains(r))
                        NotActiveReminders.Remove(r);

                }
            }

            if (cev.EventType == CowbellEvents.Command)
            {
                // EventData[0] holds the command name; for remind, EventData[1] holds the rest of
                // the line.
                if (cev.EventData[0].ToLower() == "time")
                {
                    mylines.Lines.Add(new CowbellOutputLine("The current time is " + System.DateTime.Now, cev.ReplyTarget, CowbellOutputType.Message));
                }

                if (cev.EventData[0].ToLower() == "remindstats")
                {
                    mylines.Lines.Add(new CowbellOutputLine("There are " + Reminders.Count  +" reminders currently pending.", cev.ReplyTarget, CowbellOutputType.Message));
                    // Sorts by time and breaks after the first, so only the earliest reminder is
                    // listed, and nothing is listed when none are pending.
                    foreach (Reminder r in from entry in Reminders orderby entry.RemindTime ascending select entry)
                    {
                        mylines.Lines.Add(new CowbellOutputLine("The next reminder is set for " + r.RemindTime.ToString() + ", directed at " + r.User.Nick, cev.ReplyTarget, CowbellOutputType.Message));
                        break;
                    }
                }

                if (cev.EventData[0].ToLower() == "remind" && cev.EventData.Count == 2)
                {
                    string reminderText = "";
                    DateTime tm = System.DateTime.Now;
                    bool parsed = false;
                    // Splits into at most three parts: two possible time tokens and the rest of
                    // the message. Three formats are then tried in order: two tokens, one token,
                    // then "+minutes".
                    string[] parsebits = cev.EventData[1].Split(new char[] { ' ' }, 3);
                    if (!parsed)
                    {
                        try
                        {
                            // For "10:30 pm Feed the cat" this tries "10:30 pm", which parses,
                            // leaving " Feed the cat"; with only one token parsebits[1] throws,
                            // and the catch moves on. Replace removes every occurrence of tmstr,
                            // not just the leading one.
                            string tmstr = parsebits[0] + " " + parsebits[1];
                            tm = System.DateTime.Parse(tmstr);
                            parsed = true;
                            reminderText = cev.EventData[1].Replace(tmstr, "");

                        }
                        catch { }
                    }

                    if (!parsed)
                    {
                        try
                        {
                            // For "14:30 Call home", "14:30 Call" failed above, so "14:30" alone
                            // is parsed here.
                            string tmstr = parsebits[0];
                            tm = System.DateTime.Parse(tmstr);
                            parsed = true;
                            reminderText = cev.EventData[1].Replace(tmstr, "");
                        }
                        catch { }
                    }

                    if (!parsed)
                    {
                        try
                        {
                            string tmstr = parsebits[0];
                            if (tmstr.StartsWith("+"))
                            {
                                // "+15 stretch" sets the time 15 minutes from now; a non-numeric
                                // value makes Convert throw, the catch swallows it, and parsed
                                // stays false.
                                tm = System.DateTime.Now.AddMinutes(Convert.ToInt32(tmstr.Trim('+')));
                                parsed = true;
                                reminderText = cev.EventData[1].Replace(tmstr, "");
                            }
                        }
                        catch { }
                    }

                    if (parsed)
                    {
                        // A time already in the past is still accepted, but its minute can never
                        // match again, so it stays in the pending list until restart, when
                        // Startup skips it.
                        Reminders.Add(new Reminder(0,tm,cev.User, reminderText, false, cev.Channel));
                        mylines.Lines.Add(new CowbellOutputLine("Reminder set for " + tm.ToString(), cev.Channel, CowbellOutputType.Message));

                        // save to storage
                        DataTable dt = CBUtility.StorageManager.GetSchema("reminders");
                        // The time is stored through ToString and read back at Startup with
                        // DateTime.Parse, so both use the current culture's format.
                        dt.Rows.Add(0, cev.User.Nick, tm.ToString(), reminderText, cev.Channel);
                        CBUtility.StorageManager.SaveRecords("reminders", dt);
                    }
                    else
                        mylines.Lines.Add(new CowbellOutputLine("Unable to parse date.", cev.Channel, CowbellOutputType.Message));
                }
            }


            // remind is filled only by the Timer block; each fired reminder's row is deleted by id
            // and it leaves Reminders, though it may still sit in a repeat queue.
            foreach (var r in remind)
            {
                CBUtility.StorageManager.ExecSql("DELETE FROM reminders WHERE rem_id = " + r.id);
                Reminders.Remove(r);
            }

            return mylines;
        }
    }
}
