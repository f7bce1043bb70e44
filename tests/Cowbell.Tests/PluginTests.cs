/*
 * Drives each plugin end to end by speaking as users in #cowbell through the IRC server the
 * service is connected to and waiting for the bot's replies. Say sends a line from a nick to a
 * target; Expect waits for a line that includes the given text and returns the whole line, which
 * some tests then parse. All tests share the one service, server and web services from
 * ServiceFixture, so stored messages and settings persist between them. Email forwarding adds a
 * one-shot SMTP listener on its own thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Cowbell.Tests
{
    /// <summary>
    /// The plugins as the service loads them, used by the users in #cowbell.
    /// </summary>
    [Collection("2 service in this process")]
    public class PluginTests
    {
        /// <summary>
        /// Taken from the fixture; every test reaches the service only through this server.
        /// </summary>
        private FakeIrcServer Server;

        public PluginTests(ServiceFixture fixture)
        {
            Server = fixture.Server;
        }

        [Fact]
        public void NetDiagPingsAndLooksUp()
        {
            // Two packets are requested, so a full success ends with 2 of 2; the round trip
            // varies, so only the fixed start and end are checked.
            Server.Say("plain", "#cowbell", "!ping 127.0.0.1 2");
            string ping = Server.Expect("PRIVMSG #cowbell :Ping Response for 127.0.0.1: Success; Avg Roundtrip: ", 20);
            Assert.EndsWith("ms; Packets returned 2 of 2", ping);
            Server.Say("plain", "#cowbell", "!nslookup localhost");
            // nslookup answers by direction: a name gives its addresses, and an address gives its
            // hostname.
            Server.Expect("PRIVMSG #cowbell :IP Address(es) for localhost: 127.0.0.1", 20);
            Server.Say("plain", "#cowbell", "!nslookup 127.0.0.1");
            Server.Expect("PRIVMSG #cowbell :Hostname for 127.0.0.1: localhost", 20);
            Server.Say("plain", "#cowbell", "!ping no.such.host.invalid");
            // A name under the reserved .invalid domain cannot resolve, so the plugin reports an
            // error naming the host, and the wait is longer to allow for the failed lookup.
            Server.Expect("PRIVMSG #cowbell :Error (no.such.host.invalid): ", 40);
        }

        /// <summary>
        /// Plays an SMTP server on 127.0.0.1:25 for one message and returns what it was sent.
        /// </summary>
        private static Thread SmtpServer(StringWriter received)
        {
            // Listening starts before the thread does and before the method returns, so the
            // forward command's connection cannot arrive before the port is open.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
            listener.Start();
            Thread t = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    StreamReader reader = new StreamReader(client.GetStream());
                    StreamWriter writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine("220 test");
                    string line;
                    bool data = false;
                    while ((line = reader.ReadLine()) != null)
                    {
                        received.WriteLine(line);
                        // While data is true, body lines pass with no reply; the lone dot turns
                        // data off and gets 250. Trace: DATA sets data and gets 354, "see you at
                        // 5" stays silent, and "." clears data and gets 250 ok.
                        if (data) data = line != ".";
                        else if (line == "DATA") data = true;
                        // QUIT ends the loop after 221, so one session is served; the listener
                        // then stops and frees port 25.
                        if (line == "QUIT") { writer.WriteLine("221 bye"); break; }
                        if (!data || line == "DATA") writer.WriteLine(line == "DATA" ? "354 go on" : "250 ok");
                    }
                }
                listener.Stop();
            });
            t.Start();
            return t;
        }

        [Fact]
        public void PrivateMessagesAreSentReadForwardedAndSearched()
        {
            // voicer writes to bob: the sender gets a confirmation, and bob gets a notice, both as
            // private messages.
            Server.Say("voicer", "#cowbell", "!pmsend bob see you at 5");
            Server.Expect("PRIVMSG voicer :Your private message has been recorded.");
            Server.Expect("PRIVMSG bob :You have a new private message from voicer.");

            Server.Say("bob", "#cowbell", "!pmread");
            Server.Expect("PRIVMSG bob :ID    From         Message");
            // Splitting on ':' and then on ' ' takes the first word of the message text, the ID
            // column; "PRIVMSG bob :3     voicer       see you at 5" would give "3".
            string id = Server.Expect("voicer       see you at 5").Split(':')[1].Split(' ')[0];
            Server.Say("bob", "#cowbell", "!pmread " + id);
            Server.Expect("PRIVMSG bob :From: voicer on: ");
            Server.Expect("PRIVMSG bob :see you at 5");
            // Reading the message by its ID marked it read, so a plain !pmread now finds nothing,
            // while !pmlist and !pmsearch still show it.
            Server.Say("bob", "#cowbell", "!pmread");
            Server.Expect("PRIVMSG bob :You have no unread messages.  Try !pmlist to read previously read messages.");
            Server.Say("bob", "#cowbell", "!pmlist");
            Server.Expect("voicer       see you at 5");
            Server.Say("bob", "#cowbell", "!pmsearch see you");
            Server.Expect("voicer       see you at 5");
            Server.Say("bob", "#cowbell", "!pmread all");
            Server.Expect("PRIVMSG bob :Your messages have been marked as read.");

            Server.Say("bob", "#cowbell", "!pmforward " + id + " carol");
            Server.Expect("PRIVMSG bob :Your private message has been forwarded.");
            // Forwarding to a nick stores a copy for carol, which she reads like any new message.
            Server.Expect("PRIVMSG carol :You have a new private message from bob.");
            Server.Say("carol", "#cowbell", "!pmread");
            Server.Expect("voicer       see you at 5");

            Server.Say("bob", "#cowbell", "!pmforward " + id + " x@example.org");
            // An email address as the target needs pmsmtp set first; until then the forward is
            // refused with a channel notice.
            Server.Expect("NOTICE #cowbell :A controller must first set the SMTP server before you can forward messages to email addreses.");
            Server.Say("oper", "#cowbell", "!set pmsmtp 127.0.0.1");
            Server.Say("oper", "#cowbell", "!set pmsmtpfrom cowbell@example.org");
            // Only the From address reply is awaited, so the pmsmtp reply is not checked.
            Server.Expect("NOTICE #cowbell :SMTP From Address set to: cowbell@example.org");
            StringWriter mail = new StringWriter();
            // The listener starts only once the settings are in place, just before the forward
            // that connects to it.
            Thread smtp = SmtpServer(mail);
            Server.Say("bob", "#cowbell", "!pmforward " + id + " x@example.org");
            Server.Expect("NOTICE #cowbell :Your message has been forwarded to x@example.org", 20);
            // Join waits up to five seconds for QUIT to end the session, so mail holds the whole
            // exchange before it is checked.
            smtp.Join(5000);
            Assert.Contains("RCPT TO:<x@example.org>", mail.ToString());
            Assert.Contains("see you at 5", mail.ToString());
        }

        private DateTime ReminderTime()
        {
            const string set = "PRIVMSG #cowbell :Reminder set for ";
            // The text after the prefix is parsed with the current culture, so the bot must write
            // the date in a form DateTime.Parse reads back.
            return DateTime.Parse(Server.Expect(set).Substring(set.Length));
        }

        [Fact]
        public void RemindersAreSetParsedCountedAndRepeated()
        {
            Server.Say("plain", "#cowbell", "!remind +1 tea");
            // "+1" means one minute ahead; the window of 50 to 61 seconds from now absorbs the
            // time between the bot computing it and this check.
            Assert.InRange(ReminderTime(), DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(61));
            Server.Say("plain", "#cowbell", "!remind 2030-01-02 09:00 dentist");
            Assert.Equal(new DateTime(2030, 1, 2, 9, 0, 0), ReminderTime());
            Server.Say("plain", "#cowbell", "!remind 14:30 call home");
            // A bare time means today at that hour: 14:30 is Today plus 14.5 hours.
            Assert.Equal(DateTime.Today.AddHours(14.5), ReminderTime());
            Server.Say("plain", "#cowbell", "!remind soon x");
            Server.Expect("PRIVMSG #cowbell :Unable to parse date.");
            Server.Say("plain", "#cowbell", "!time");
            Server.Expect("PRIVMSG #cowbell :The current time is ");
            Server.Say("oper", "#cowbell", "!remindstats");
            Server.Expect("reminders currently pending.");
            Server.Expect("PRIVMSG #cowbell :The next reminder is set for ");

            CowbellServiceTests.AwayFromTheMinutesEnd();
            // ghost is not in #cowbell and asks Cowbell privately for a channel reminder due now,
            // with "+0".
            Server.Say("ghost", "Cowbell", "remind #cowbell +0 boo");
            Server.Expect("Attention:\x02 ghost:  boo", 7);
            // \x02 is the IRC bold control character in the bot's line. Because ghost is absent,
            // the bot says it will repeat the reminder, and the JOIN sent next brings the second
            // delivery.
            Server.Expect("PRIVMSG #cowbell :This event will occur again when ghost is present.");
            Server.Send(":ghost!g@127.0.0.1 JOIN :#cowbell");
            Server.Expect("Attention:\x02 ghost:  boo");
        }

        [Fact]
        public void WeatherComesFromTheForecastService()
        {
            const string perth = "NOTICE #cowbell :Weather for Perth, WA -- Mon: Low 13C / High 25C - Sunny; Tue: Low 15C / High 29C - Clear; Wed: Low 16C / High 31C - Partly Cloudy; Thu: Low 14C / High 23C - Showers; ";
            // The full forecast line is expected both for an explicit city and, after mylocation
            // is set, for a bare !weather, which shows that the stored location is used.
            Server.Say("oper", "#cowbell", "!weather Perth");
            Server.Expect(perth, 20);
            Server.Say("oper", "#cowbell", "!set mylocation Perth");
            Server.Say("oper", "#cowbell", "!weather");
            Server.Expect(perth, 20);
            Server.Say("oper", "#cowbell", "!weather Nowhere");
            // A city with no forecast yields the error notice instead.
            Server.Expect("NOTICE #cowbell :Unable to query for weather forecast.", 20);
        }

        [Fact]
        public void SearchAnswersWithTheFirstMatchingLink()
        {
            Server.Say("plain", "#cowbell", "!search relay chat");
            // Only the first link of the results is posted; a query with no results gets the
            // apology line.
            Server.Expect("PRIVMSG #cowbell :https://ngircd.barton.de/", 20);
            Server.Say("plain", "#cowbell", "!search zzzz");
            Server.Expect("PRIVMSG #cowbell :I was unable to find anything for you.", 20);
            Server.Say("plain", "#cowbell", "!search sqlite database");
            Server.Expect("PRIVMSG #cowbell :https://www.sqlite.org/", 20);
        }
    }
}
