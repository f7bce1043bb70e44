/*
 * Drives a service running inside the test process through the fixture's FakeIrcServer, sending
 * lines as users and waiting for the bot's replies. Users plain, voicer and oper hold different
 * levels in #cowbell, so the tests check that commands are answered only within the sender's
 * channel or global level, in the channel and in private messages. Before the service's state is
 * read directly, Seen calls Sync so every line sent earlier has been handled.
 */
using System;
using System.Diagnostics;
using System.IO;
using Brarelor.Cowbell;
using Ionic.Zip;
using Xunit;

namespace Cowbell.Tests
{
    /// <summary>
    /// Every test here shares one ServiceFixture, so one service, connection and user state; a
    /// change one test makes is seen by the next.
    /// </summary>
    [Collection("2 service in this process")]
    public class CowbellServiceTests
    {
        private ServiceFixture Fixture;
        private FakeIrcServer Server;

        public CowbellServiceTests(ServiceFixture fixture)
        {
            Fixture = fixture;
            Server = fixture.Server;
        }

        [Fact]
        public void ChannelCommandAnswersWithinTheUsersLevel()
        {
            // plain may use !calc but lacks the level for !weather.
            Server.Say("plain", "#cowbell", "!calc 2+3");
            Server.Expect("PRIVMSG #cowbell :Result: 5");
            Server.Say("plain", "#cowbell", "!calc abc");
            Server.Expect("PRIVMSG #cowbell :I was unable to calculate that equation.");
            Server.Say("plain", "#cowbell", "!weather Perth");
            Server.Expect("PRIVMSG #cowbell :You do not have the required privileges to issue that command.");
        }

        [Fact]
        public void PrivateMessageCommandUsesTheChannelOrGlobalLevel()
        {
            // A private message to the bot needs no '!' prefix, and the reply goes to the sender.
            Server.Say("plain", "Cowbell", "calc 2+3");
            Server.Expect("PRIVMSG plain :Result: 5");
            Server.Say("plain", "Cowbell", "calc ");
            Server.Expect("PRIVMSG plain :I was unable to calculate that equation.");
            // With a channel named, oper's operator level in #cowbell is enough. Without one only
            // the global level counts, and that is too low.
            Server.Say("oper", "Cowbell", "remindstats #cowbell");
            // Only the start of the reply is matched.
            Server.Expect("PRIVMSG oper :There are ");
            Server.Say("oper", "Cowbell", "remindstats");
            Server.Expect("PRIVMSG oper :You do not have the required privileges to issue that command.");
        }

        [Fact]
        public void SetReachesThePluginOnlyForItsLevel()
        {
            Server.Say("oper", "#cowbell", "!set nosuch 1");
            Server.Expect("PRIVMSG #cowbell :That setting does not exist.");
            // The setting exists, so the refusal comes from plain's level; oper's change is
            // confirmed by the plugin as a NOTICE.
            Server.Say("plain", "#cowbell", "!set pmsmtp 127.0.0.1");
            Server.Expect("PRIVMSG #cowbell :You do not have permission to change that setting.");
            Server.Say("oper", "#cowbell", "!set pmsmtp 127.0.0.1");
            Server.Expect("NOTICE #cowbell :SMTP Server set to: 127.0.0.1");
        }

        /// <summary>
        /// Returns the values a plugin would get for a join by plain in #cowbell.
        /// </summary>
        private CowbellEventValues Seen()
        {
            Server.Sync();
            return Fixture.Service.EventValues("plain", "#cowbell", CowbellEvents.Join);
        }

        [Fact]
        public void UsersAreTrackedAsPluginsSeeThem()
        {
            CowbellEventValues cev = Seen();
            // oper and voicer hold channel levels, while plain has the default User level.
            Assert.Equal(CowbellUserLevel.Operator, cev.UserList.Find(u => u.Nick == "oper").ChannelUserLevel("#cowbell"));
            Assert.Equal(CowbellUserLevel.Voice, cev.UserList.Find(u => u.Nick == "voicer").ChannelUserLevel("#cowbell"));
            Assert.Equal(CowbellUserLevel.User, cev.User.ChannelUserLevel("#cowbell"));

            Server.Send(":dave!d@127.0.0.1 JOIN :#cowbell");
            Assert.Contains("dave", Seen().NickList);
            Server.Send(":dave!d@127.0.0.1 NICK :dave2");
            Assert.Contains("dave2", Seen().NickList);
            Assert.DoesNotContain("dave", Seen().NickList);
            Server.Send(":dave2!d@127.0.0.1 PART #cowbell :bye");
            Assert.DoesNotContain("dave2", Seen().NickList);
            Server.Send(":fay!f@127.0.0.1 JOIN :#cowbell");
            Server.Send(":oper!o@127.0.0.1 KICK #cowbell fay :out");
            Assert.DoesNotContain("fay", Seen().NickList);
            Assert.Contains("oper", Seen().NickList);
            Server.Send(":erin!e@127.0.0.1 JOIN :#cowbell");
            Server.Send(":erin!e@127.0.0.1 QUIT :gone");
            Assert.DoesNotContain("erin", Seen().NickList);

            // Being kicked makes the bot send JOIN at once; the server then confirms the join.
            Server.Send(":oper!o@127.0.0.1 KICK #cowbell Cowbell :out");
            Server.Expect("JOIN #cowbell");
            Server.Send(":Cowbell!c@127.0.0.1 JOIN :#cowbell");
            // 433 means the nick is taken, and the service answers with the nick plus an
            // underscore.
            Server.Send(":irc.test 433 Cowbell Cowbell :Nickname is already in use");
            Server.Expect("NICK Cowbell_");
        }

        /// <summary>
        /// Waits, where needed, so that a reminder set now is due before the minute ends.
        /// </summary>
        internal static void AwayFromTheMinutesEnd()
        {
            // After second 48 it sleeps until just past the next minute's start: at second 55 it
            // sleeps (61-55)*1000 = 6000 ms.
            if (DateTime.Now.Second > 48) System.Threading.Thread.Sleep((61 - DateTime.Now.Second) * 1000);
        }

        [Fact]
        public void TimerAndStartupReachThePlugins()
        {
            AwayFromTheMinutesEnd();
            Server.Say("plain", "#cowbell", "!remind +0 tea");
            Server.Expect("PRIVMSG #cowbell :Reminder set for ");
            // The reminder comes from the service's timer, so up to 7 seconds are allowed. \x02 is
            // IRC's bold control character.
            Server.Expect("Attention:\x02 plain:  tea", 7);

            // Private Messages loaded the waiting message from its database at Startup.
            Server.Send(":zed!z@127.0.0.1 JOIN :#cowbell");
            Server.Expect("PRIVMSG zed :You have a new private messages. Use !pmread to view them.");
        }

        [Fact]
        public void DebugIsToggledByAController()
        {
            // Sent at voicer's usual level. Sync ensures it has been handled, and drops any reply,
            // before the level changes.
            Server.Say("voicer", "#cowbell", "!debug");
            Server.Sync();
            // Nothing in the program raises a user to Controller: a plugin would, through the user manager.
            CowbellUser voicer = Fixture.Utility("Cowbell Calculator").UserManager.GetUser("voicer");
            // Changed on the shared user object, so the service sees it at once; finally restores
            // it for the other tests.
            voicer.GlobalUserLevel = CowbellUserLevel.Controller;
            try
            {
                Server.Say("voicer", "#cowbell", "!debug");
                Server.Expect("PRIVMSG #cowbell :Debug mode: True");
                Server.Say("voicer", "#cowbell", "!debug");
                Server.Expect("PRIVMSG #cowbell :Debug mode: False");
            }
            finally
            {
                voicer.GlobalUserLevel = CowbellUserLevel.User;
            }
        }

        [Fact]
        public void PluginZipInTheInboxIsInstalled()
        {
            // The calculator plugin is moved out, then offered back through the inbox after a zip
            // holding no plugin.
            string plugins = Path.Combine(Fixture.Dir, "Plugins");
            string inbox = Path.Combine(Fixture.Dir, "Inbox");
            string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            File.Move(Path.Combine(plugins, "CBCalc.dll"), Path.Combine(work, "CBCalc.dll"));
            using (ZipFile bad = new ZipFile())
            {
                bad.AddEntry("readme.txt", "no plugin here");
                bad.Save(Path.Combine(work, "bad.zip"));
            }
            using (ZipFile good = new ZipFile())
            {
                good.AddFile(Path.Combine(work, "CBCalc.dll"), "");
                good.Save(Path.Combine(work, "calc.zip"));
            }

            File.Copy(Path.Combine(work, "bad.zip"), Path.Combine(inbox, "bad.zip"));
            // The bad zip goes in half a second ahead, so the good one is installed after a
            // rejected zip.
            System.Threading.Thread.Sleep(500);
            File.Copy(Path.Combine(work, "calc.zip"), Path.Combine(inbox, "calc.zip"));
            // Installation is announced in the channel; up to 20 seconds are allowed.
            Server.Expect("PRIVMSG #cowbell :New Plugin Installed: Cowbell Calculator version 1.0.0.  1 new commands, 0 new settings.", 20);
            Assert.True(File.Exists(Path.Combine(plugins, "CBCalc.dll")));
            // The zip is deleted just after the announcement.
            for (int i = 0; i < 50 && File.Exists(Path.Combine(inbox, "calc.zip")); i++) System.Threading.Thread.Sleep(100);
            Assert.False(File.Exists(Path.Combine(inbox, "calc.zip")));
            // The zip that held no plugin is closed again.
            Process fds = Process.Start(new ProcessStartInfo("ls", "-l /proc/" + Process.GetCurrentProcess().Id + "/fd") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.DoesNotContain("bad.zip", fds.StandardOutput.ReadToEnd());
            // The reinstalled plugin answers again.
            Server.Say("plain", "#cowbell", "!calc 6*7");
            Server.Expect("PRIVMSG #cowbell :Result: 42");
        }
    }
}
