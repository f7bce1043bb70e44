/*
 * Keeps an in-memory list of users seen joining channels and answers account questions from the
 * accounts and channel_levels tables through the storage manager. Users are found by nick,
 * ignoring case and any leading @ or + prefix. Passwords are stored as a base64 salt and a base64
 * PBKDF2 hash joined by a colon. SetUserLevel reads the target account, checks the caller's
 * channel level against the requested and current levels, and may save the account's global level.
 * It then reads and saves the channel-level row. Each SaveRecords depends on the GetRecords call
 * for the same table made just before it.
 */
using System;
using System.Collections.Generic;
using Brarelor.IRC;
using System.Data;
using System.IO;
using System.Security.Cryptography;

namespace Brarelor.Cowbell
{
    /// <summary>
    /// Tracks IRC users, their channel memberships and stored accounts.
    /// </summary>
    public class CowbellUserManager
    {
        /// <summary>
        /// Filled by UserJoinedChannel; GetUser, GetUserList and GetNickList search this list.
        /// </summary>
        public List<CowbellUser> Accounts = new List<CowbellUser>();
        IRCClient irc = null;
        StreamWriter LogFile = null;
        CowbellStorageManager Storage;
        private bool Debug = false;

        public CowbellUserManager(IRCClient irc, StreamWriter logfile, bool DebugMode, CowbellStorageManager cbs)
        {
            this.irc = irc;
            LogFile = logfile;
            this.Debug = DebugMode;
            Storage = cbs;
        }

        private static string Escape(string s)
        {
            // Doubles single quotes so the value can sit inside a quoted SQL string literal, e.g.
            // O'Neil becomes O''Neil; null is returned unchanged.
            return s == null ? s : s.Replace("'", "''");
        }

        /// <summary>
        /// A salted PBKDF2 hash of a password, as stored in acc_password: salt and hash in base 64.
        /// </summary>
        public static string HashPassword(string Password)
        {
            // Uses a random 16-byte salt, 10000 iterations and a 32-byte key, which gives 24
            // base64 characters, a colon, then 44 base64 characters.
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Password, 16, 10000))
            {
                return Convert.ToBase64String(kdf.Salt) + ":" + Convert.ToBase64String(kdf.GetBytes(32));
            }
        }

        private static bool PasswordMatches(string Password, string Stored)
        {
            // The stored value must contain exactly one colon, otherwise the match fails; a part
            // that is not valid base64 makes FromBase64String throw a FormatException instead.
            string[] parts = Stored.Split(':');
            if (parts.Length != 2)
            {
                return false;
            }
            byte[] expected = Convert.FromBase64String(parts[1]);
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Password, Convert.FromBase64String(parts[0]), 10000))
            {
                // Derives as many bytes as the stored hash holds, using the stored salt and the
                // same iteration count as HashPassword.
                byte[] actual = kdf.GetBytes(expected.Length);
                int diff = 0;
                for (int i = 0; i < expected.Length; i++)
                {
                    // Differences are ORed over every byte instead of stopping at the first
                    // mismatch, so the loop runs the same number of steps wherever the bytes
                    // differ.
                    diff |= expected[i] ^ actual[i];
                }
                return diff == 0;
            }
        }

        public void UserJoinedChannel(string nick, string channel)
        {
            CowbellUserLevel level = CowbellUserLevel.User;
            // Strips the leading colon that raw IRC text puts before the channel name.
            channel = channel.Trim(':');
            // A leading @ gives Operator and a leading + gives Voice; the prefix is removed from
            // the stored nick.
            if (nick.StartsWith("@"))
            {
                level = CowbellUserLevel.Operator;
            }
            if (nick.StartsWith("+"))
            {
                level = CowbellUserLevel.Voice;
            }
            // A new nick gets a new unauthenticated user with one membership at the prefix level.
            if (GetUser(nick) == null)
            {
                CowbellUser cu = new CowbellUser(nick.TrimStart('@', '+'));
                cu.Channels.Add(new CowbellChannelMembership(channel, level, false));
                Accounts.Add(cu);
            }
            else
            {
                bool authenticated = false;
                CowbellUser cu = GetUser(nick);

                // A known user with global Controller level joins at Controller and keeps their
                // authenticated state; anyone else joins at the prefix level, unauthenticated.
                if (GetUser(nick).GlobalUserLevel == CowbellUserLevel.Controller)
                {
                    level = CowbellUserLevel.Controller;
                    authenticated = cu.Authenticated;
                }

                // An existing membership is left as it is, so a later join with a different prefix
                // does not change that level.
                if (!GetUser(nick).InChannel(channel))
                {
                    GetUser(nick).Channels.Add(new CowbellChannelMembership(channel, level, authenticated));
                }
            }
        }


        public CowbellUser GetUser(string nick)
        {
            foreach (CowbellUser cu in Accounts)
            {
                // Both sides are lowercased, but prefixes are stripped only from the argument.
                if (cu.Nick.ToLower() == nick.TrimStart('@', '+').ToLower())
                {
                    return cu;
                }
            }
            return null;
        }

        public List<CowbellUser> GetUserList(string channel)
        {
            List<CowbellUser> lst = new List<CowbellUser>();
            foreach (CowbellUser cu in Accounts)
            {
                if (cu.InChannel(channel))
                {
                    lst.Add(cu);
                }
            }
            return lst;
        }

        public List<string> GetNickList(string channel)
        {
            List<string> lst = new List<string>();
            foreach (CowbellUser cu in Accounts)
            {
                if (cu.InChannel(channel))
                {
                    lst.Add(cu.Nick);
                }
            }
            return lst;
        }

        public bool CreateAccount(string Username, string Password, string Email)
        {
            // Any existing row with this name aborts the creation.
            DataTable dt = Storage.GetRecords("accounts", "acc_name = '" + Escape(Username) + "'");
            if (dt.Rows.Count > 0)
            {
                throw new Exception("The account name already exists.");
            }
            try
            {
                // Values are matched to columns by position, so they must follow the accounts
                // table's column order; the 0 key is discarded because the insert writes null to
                // ROWID.
                dt.Rows.Add(0, Username, HashPassword(Password), "", DateTime.Now, CowbellUserLevel.User, Email);
                Storage.SaveRecords("accounts", dt);
                return true;
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }


        public bool SetUserLevel(CowbellUser CallingUser, string Channel, string TargetUsername, CowbellUserLevel TargetUserLevel)
        {
            // Lowercased so the stored chl_channel values and lookups share one form.
            Channel = Channel.ToLower();
            if (CallingUser.Authenticated)
            {
                CowbellUserLevel callingLevel = CallingUser.ChannelUserLevel(Channel);
                // The caller must rank above the requested level unless they are a Controller; for
                // example, an Operator (4) may grant Manager (3) but not Operator (4).
                if (callingLevel > TargetUserLevel || callingLevel == CowbellUserLevel.Controller)
                {
                    DataTable dt = Storage.GetRecords("accounts", "acc_name = '" + Escape(TargetUsername) + "'");
                    if (dt.Rows.Count > 0)
                    {
                        int accid = Convert.ToInt32(dt.Rows[0]["acc_id"].ToString());
                        if (accid != CallingUser.UserID)
                        {
                            bool controller = Convert.ToInt32(dt.Rows[0]["acc_level"]) == (int)CowbellUserLevel.Controller;
                            CowbellUser target = new CowbellUser(TargetUsername);
                            target.UserID = accid;
                            // A caller who is not a Controller must also outrank the target's
                            // stored channel level and cannot change a global Controller; an
                            // Operator (4) facing a stored PowerUser (5) throws here.
                            if (callingLevel != CowbellUserLevel.Controller && (controller || GetAccountChannelLevel(Channel, target) >= callingLevel))
                            {
                                throw new Exception("You cannot set the user level of a user at or above your own level.");
                            }
                            // acc_level is written only when granting Controller or when the
                            // target already is one, so removing Controller status also clears the
                            // global level.
                            if (TargetUserLevel == CowbellUserLevel.Controller || controller)
                            {
                                dt.Rows[0]["acc_level"] = Convert.ToInt32(TargetUserLevel).ToString();
                                Storage.SaveRecords("accounts", dt);
                            }
                            // Clears the accounts adapter before reading channel_levels, so the
                            // next save uses the new adapter.
                            Storage.Reset();
                            DataTable dt2 = Storage.GetRecords("channel_levels", "chl_channel = '" + Escape(Channel) + "' AND chl_account = " + accid);
                            if(dt2.Rows.Count == 0) {
                                // Values are added by position: placeholder key, channel, account
                                // id, level; the row is saved as an insert.
                                dt2.Rows.Add(0,Channel,accid,(int)TargetUserLevel); 
                            } else{ 
                                dt2.Rows[0]["chl_level"] = (int)TargetUserLevel; 
                            }
                            Storage.SaveRecords("channel_levels",dt2);
                            return true;
                        }
                        throw new Exception("You cannot set your own user level.");
                    }
                    throw new Exception("The target account does not exist.");
                }
                throw new Exception("You cannot set the user level of another user that high.");
            }
            throw new Exception("Calling user must be logged in.");
        }

        public bool Authenticate(string Username, string Password)
        {
            // Every row with this name is checked, and the first one whose password matches
            // returns true.
            DataTable dt = Storage.GetCustomData("SELECT * FROM accounts WHERE acc_name = '" + Escape(Username) + "'");
            foreach (DataRow dr in dt.Rows)
            {
                if (PasswordMatches(Password, dr["acc_password"].ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        public int GetAccountID(string AccountName)
        {
            DataTable dt = Storage.GetCustomData("SELECT * FROM accounts WHERE acc_name = '" + Escape(AccountName) + "'");
            if (dt.Rows.Count > 0)
            {
                return Convert.ToInt32(dt.Rows[0]["acc_id"]);
            }
            // 0 means that no account has this name.
            return 0;
        }

        public string GetAccountProperty(string AccountName, string PropertyName)
        {
            DataTable dt = Storage.GetCustomData("SELECT * FROM accounts WHERE acc_name = '" + Escape(AccountName) + "'");
            if (dt.Rows.Count > 0)
            {
                // PropertyName must be a column of accounts; an unknown name makes the row indexer
                // throw.
                return dt.Rows[0][PropertyName].ToString();
            }
            return string.Empty;
        }

        public CowbellUserLevel GetAccountChannelLevel(string Channel, CowbellUser cu)
        {
            DataTable dt = Storage.GetCustomData("SELECT * FROM channel_levels WHERE chl_channel = '" + Escape(Channel) + "' AND chl_account = " + cu.UserID);
            if (dt.Rows.Count > 0)
            {
                // chl_level is stored as an integer, and Enum.Parse accepts its numeric text, so
                // "4" becomes Operator; with no row, the level is User.
                return (CowbellUserLevel)Enum.Parse(typeof(CowbellUserLevel), dt.Rows[0]["chl_level"].ToString());
            }
            return CowbellUserLevel.User;
        }
    }
}
