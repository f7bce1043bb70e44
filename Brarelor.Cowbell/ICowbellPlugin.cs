using System;
using System.Collections.Generic;

namespace Brarelor.Cowbell
{
    /// <summary>
    /// Defines combinable event types that can be used with IrcClient.ReceiveEvents
    /// or by your code to determine the event being sent to an IrcEvent method.
    /// </summary>
    [Flags()]
    public enum CowbellEvents
    {
        /// <summary>
        /// Thrown when the primary IRCBOT, CowbellDC is started. 
        /// </summary>
        Startup = 0x1,
        /// <summary>
        /// Thrown when the controlling bot, CowbellDC, joins a channel
        /// </summary>
        BotJoin = 0x2,
        /// <summary>
        /// Thrown when a User joins the channel
        /// </summary>
        Join = 0x4,
        /// <summary>
        /// Thrown when a User parts the channel
        /// </summary>
        Part = 0x8,   
        /// <summary>
        /// Thrown when a User quits the network
        /// </summary>
        Quit = 0x10,
        /// <summary>
        /// Thrown when a User changes nickname
        /// </summary>
        NickChange = 0x20,
        /// <summary>
        /// Thrown when the topic of a channel is changed
        /// </summary>
        TopicChange = 0x40,
        /// <summary>
        /// Thrown with the raw numerics defined in the RFCs being received. 
        /// You get to do all of the parsing here.
        /// </summary>
        RawData = 0x80,
        /// <summary>
        /// Thrown when a User changes the mode of the channel
        /// </summary>
        ModeChange = 0x100,    
        /// <summary>
        /// Thrown when a message is received from a User
        /// </summary>
        PrivMsg = 0x200,
        /// <summary>
        /// Defined in IrcClient.Reply's REPLY_USERREQUEST.
        /// </summary>
        Status = 0x400, 
        /// <summary>
        /// Thrown when the command characted followed by a command is received from a User
        /// </summary>
        Command = 0x800,
        /// <summary>
        /// Thrown when the controlling bot, CowbellDC, is parting a channel. 
        /// </summary>
        BotQuit = 0x1000,
        /// <summary>
        /// Thrown when authentication is requested.
        /// </summary>
        AuthRequest = 0x2000,
        /// <summary>
        /// Thrown from Cowbell's own timing engine.
        /// </summary>
        Timer = 0x4000,
        /// <summary>
        /// Thrown when Cowbell is reloading its configuration
        /// </summary>
        Config = 0x8000,
        /// <summary>
        /// Specifies all possible event types.
        /// </summary>
        All = 0xFFFFFF
    }

    /// <summary>
    /// Each output line carries exactly one of these values. They are sequential numbers rather
    /// than bit flags, so unlike CowbellEvents they do not combine.
    /// </summary>
    public enum CowbellOutputType
    {
        Action = 0,
        Notice = 1,
        Message = 2,
        Raw = 3,
        Join = 4,
        Part = 5,
        Quit = 6,
        Restart = 7,
        LoadPlugin = 8,
        StartPlugin = 9,
        StopPlugin = 10,
        Debug = 11
    }

    /// <summary>
    /// Defines the privilege levels a user can hold.
    /// </summary>
    public enum CowbellUserLevel
    {
        /// <summary>
        /// Controls the bot itself
        /// </summary>
        Controller = 7,
        /// <summary>
        /// Administrator
        /// </summary>
        Administrator = 6,
        /// <summary>
        /// Power user
        /// </summary>
        PowerUser = 5,
        /// <summary>
        /// Channel operator
        /// </summary>
        Operator = 4,
        /// <summary>
        /// Manager
        /// </summary>
        Manager = 3,
        /// <summary>
        /// User with voice status
        /// </summary>
        Voice = 2,
        /// <summary>
        /// Ordinary user
        /// </summary>
        User = 1
    }

    /// <summary>
    /// Commands and Settings start as empty lists, so they can be iterated without a null check.
    /// The string fields start null.
    /// </summary>
    public class CowbellPluginInformation
    {
        public string GUID;
        public string Title;
        public string Version;
        public string Copyright;
        public string Description;
        public string ExtendedDescription;
        public string HelpText;
        public List<string> Commands = new List<string>();
        public List<string> Settings = new List<string>();
    }

    /// <summary>
    /// Represents a condition that a remote user can set 
    /// against your plugin.
    /// </summary>
    public class CowbellPluginSetting
    {
        public string SettingName;
        public string ValidityRegex;
        public string HelpText;
        public CowbellUserLevel UserLevel;

        /// <summary>
        /// Constructors without a level leave UserLevel at 0. That value matches no named
        /// CowbellUserLevel and sits below User = 1.
        /// </summary>
        public CowbellPluginSetting(string SettingName)
        {
            this.SettingName = SettingName;
        }

        /// <summary>
        /// HelpText stays null here. The one-argument form also leaves ValidityRegex null.
        /// </summary>
        public CowbellPluginSetting(string SettingName, string ValidityRegex)
        {
            this.SettingName = SettingName;
            this.ValidityRegex = ValidityRegex;
        }

        public CowbellPluginSetting(string SettingName, string ValidityRegex, string HelpText)
        {
            this.SettingName = SettingName;
            this.ValidityRegex = ValidityRegex;
            this.HelpText = HelpText;
        }

        public CowbellPluginSetting(string SettingName, string ValidityRegex, string HelpText, CowbellUserLevel Level)
        {
            this.SettingName = SettingName;
            this.ValidityRegex = ValidityRegex;
            this.HelpText = HelpText;
            this.UserLevel = Level;
        }
    }

    /// <summary>
    /// Represents a command definition for your plugin.
    /// </summary>
    public class CowbellCommandDefinition
    {
        public string Command;
        public string HelpText;
        public CowbellUserLevel RequiredUserLevel;

        /// <summary>
        /// RequiredUserLevel stays at 0 here, unlike the two-argument form, which sets User
        /// explicitly.
        /// </summary>
        public CowbellCommandDefinition()
        {
        }

        public CowbellCommandDefinition(string command, string help)
        {
            this.Command = command;
            this.HelpText = help;
            // Defaults to User (1), the lowest named level.
            this.RequiredUserLevel = CowbellUserLevel.User;
        }

        public CowbellCommandDefinition(string command, string help, CowbellUserLevel UserLevel)
        {
            this.Command = command;
            this.HelpText = help;
            this.RequiredUserLevel = UserLevel;
        }
       
    }

    /// <summary>
    /// Defines an output line to be executed by the controlling CowbellDC bot.
    /// </summary>
    public class CowbellOutputLine
    {
        public string LineString;
        public CowbellOutputType OutputType;
        public string Target;

        /// <summary>
        /// Arguments come as line, target, type, while the fields list type before target. Swapping
        /// the two string arguments still compiles.
        /// </summary>
        public CowbellOutputLine(string Line, string To, CowbellOutputType type)
        {
            LineString = Line;
            OutputType = type;
            Target = To;
        }
    }

    /// <summary>
    /// Plugins return this to set the output through the plugin engine
    /// </summary>
    public class CowbellOutput
    {
        /// <summary>
        /// Lines starts empty, so a new output holds nothing until lines are appended.
        /// </summary>
        public List<CowbellOutputLine> Lines = new List<CowbellOutputLine>();
    }
    
    /// <summary>
    /// Contains information about a user's privileges in a given channel.
    /// </summary>
    public class CowbellChannelMembership
    {
        /// <summary>
        /// The channel this class is for
        /// </summary>
        public string ChannelName;
        /// <summary>
        /// The level of access for the parent user in ChannelName
        /// </summary>
        public CowbellUserLevel UserLevel;
        /// <summary>
        /// Indicates whether or not the user is authenticated.
        /// </summary>
        public bool Authenticated;

        /// <summary>
        /// Constructs a CowbellChannelMembership class
        /// </summary>
        /// <param name="Channel">The name of the channel to operate in</param>
        /// <param name="Level">The level of user this is for</param>
        /// <param name="Authed">Indicating whether or not the user is authenticated</param>
        public CowbellChannelMembership(string Channel, CowbellUserLevel Level, bool Authed)
        {
            ChannelName = Channel;
            UserLevel = Level;
            Authenticated = Authed;
        }
    }

    /// <summary>
    /// Contains information about the IRC user.
    /// </summary>
    public class CowbellUser
    {
        /// <summary>
        /// DB Account name
        /// </summary>
        public string DBUserName;
        /// <summary>
        /// IRC account name
        /// </summary>
        public string Nick;
        /// <summary>
        /// List of channels this user is a member of.
        /// </summary>
        public List<CowbellChannelMembership> Channels = new List<CowbellChannelMembership>();
        /// <summary>
        /// Their privilege level that is valid in ALL channels.
        /// </summary>
        public CowbellUserLevel GlobalUserLevel = CowbellUserLevel.User;
        /// <summary>
        /// Whether or not this user has logged in or not.
        /// </summary>
        public bool Authenticated = false;

        /// <summary>
        /// The UserID is the database record index that 
        /// identifies this user.
        /// </summary>
        public int UserID = 0;

        /// <summary>
        /// The user's email address.
        /// </summary>
        public string Email = "";

        /// <summary>
        /// Binds this class to an IRC user.
        /// </summary>
        /// <param name="nick"></param>
        public CowbellUser(string nick) {
            // GlobalUserLevel keeps its User default, Authenticated stays false, UserID stays 0
            // and Email stays empty.
            this.Nick = nick;
        }

        /// <summary>
        /// Binds this class to an IRC user and sets their level.
        /// </summary>
        /// <param name="nick"></param>
        /// <param name="GlobalLevel"></param>
        public CowbellUser(string Nick, CowbellUserLevel GlobalLevel) {
            this.Nick = Nick;
            this.GlobalUserLevel = GlobalLevel;
        }

        /// <summary>
        /// Is the user in .channel.?
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public bool InChannel(string channel) {
            foreach (CowbellChannelMembership ccm in Channels) {
                // Channel names match case-insensitively through ToLower, which follows the
                // current culture. A null channel argument or a null ChannelName throws
                // NullReferenceException.
                if (ccm.ChannelName.ToLower() == channel.ToLower()) {
                    return true;
                }
            }
            // An empty Channels list always gives false.
            return false;
        }

        /// <summary>
        /// Retrieves a CowbellChannelMembership class for .channel.
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public CowbellChannelMembership GetChannel(string channel) {
            // Uses the same comparison as InChannel. When names repeat, the first matching
            // membership wins.
            foreach (CowbellChannelMembership ccm in Channels) {
                if (ccm.ChannelName.ToLower() == channel.ToLower()) {
                    return ccm;
                }
            }
            // Null means no membership, so callers must check the result before reading UserLevel.
            return null;
        }

        /// <summary>
        /// Returns the privilege level for .channel.
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        public CowbellUserLevel ChannelUserLevel(string channel) {
            // A user with no membership for the channel gets User here, not GlobalUserLevel, even
            // when the global level is higher.
            if (InChannel(channel)) {
                // InChannel and GetChannel share the same comparison, so this lookup cannot return
                // null here.
                return GetChannel(channel).UserLevel;
            }

            return CowbellUserLevel.User;
        }

        /// <summary>
        /// Removes CowbellChannelMembership for .channel
        /// </summary>
        /// <param name="channel"></param>
        public void RemoveChannel(string channel) {
            // GetChannel returns the stored instance, so Remove drops exactly that entry. Any
            // later memberships with the same name stay in the list.
            if (GetChannel(channel) != null) {
                Channels.Remove(GetChannel(channel));
            }
        }

        public override string ToString() {
            // For nick Guest at Voice this gives "{Guest.Voice}". A level outside the named
            // members prints as its number, e.g. "{Guest.0}".
            return "{" + this.Nick + "." + GlobalUserLevel.ToString() + "}";
        }
    }

    /// <summary>
    /// Contains all event values that are passed to plugins.
    /// </summary>
    public class CowbellEventValues
    {
        /// <summary>
        /// List of known nicks in .Channel.
        /// </summary>
        public List<string> NickList = new List<string>();
        /// <summary>
        /// List of known CowbellUser
        /// </summary>
        public List<CowbellUser> UserList = new List<CowbellUser>();
        /// <summary>
        /// List of data that makes up the incoming event in this call to IrcEvent.
        /// </summary>
        public List<string> EventData = new List<string>();
        /// <summary>
        /// The channel the event occurred in.
        /// </summary>
        public string Channel;
        /// <summary>
        /// The host mask of the person this event concerns
        /// </summary>
        public string HostMask;
        /// <summary>
        /// The type of event received.
        /// </summary>
        public CowbellEvents EventType;
        /// <summary>
        /// Whatever nick the event concerns. Check EventType to determine
        /// what .Nick means.
        /// </summary>
        public string Nick;
        /// <summary>
        /// The command character, used to trigger Command events.
        /// </summary>
        public char CommandCharacter;
        /// <summary>
        /// Any users this concerns. This is here for Operator messages.
        /// </summary>
        public string TargetNicks;
        /// <summary>
        /// List of plugins that are currently loaded.
        /// </summary>
        public List<ICowbellPlugin> LoadedPlugins = new List<ICowbellPlugin>();
        /// <summary>
        /// List of commands that any plugins registered to accept.
        /// </summary>
        public List<CowbellCommandDefinition> RegisteredCommands;
        /// <summary>
        /// A class representing the incoming user.
        /// </summary>
        public CowbellUser User;
        /// <summary>
        /// The directory in which your plugin should store configuration
        /// and database files.
        /// </summary>
        public string DataDir;
        /// <summary>
        /// Almost always the same as Channel. Can also be a user nick.
        /// </summary>
        public string ReplyTarget;
    }

    /// <summary>
    /// Defines the members every plugin exposes to the bot.
    /// </summary>
    public interface ICowbellPlugin
    {
        /// <summary>
        /// The name of the plugin.
        /// </summary>
        string PluginName { get; }
        /// <summary>
        /// A description of the plugin.
        /// </summary>
        string PluginDescription { get; }
        /// <summary>
        /// The copyright notice of the plugin.
        /// </summary>
        string PluginCopyright { get; }
        /// <summary>
        /// The identifier of the plugin.
        /// </summary>
        string PluginID { get; }
        /// <summary>
        /// The version of the plugin.
        /// </summary>
        string PluginVersion { get; }
        /// <summary>
        /// Receives the utility instance from the bot.
        /// </summary>
        CowbellUtility Utility { set; }
        /// <summary>
        /// The events this plugin wants to receive.
        /// </summary>
        CowbellEvents HandleEvents { get; }
        /// <summary>
        /// The commands this plugin accepts.
        /// </summary>
        List<CowbellCommandDefinition> PluginCommands { get; }
        /// <summary>
        /// The settings this plugin exposes.
        /// </summary>
        List<CowbellPluginSetting> PluginSettings { get; }
        /// <summary>
        /// Handles an incoming event and returns the output to send.
        /// </summary>
        /// <param name="Data"></param>
        /// <returns></returns>
        CowbellOutput IrcEvent(CowbellEventValues Data);
    }
}
