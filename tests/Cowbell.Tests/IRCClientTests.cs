/*
 * Tests IRCClient alone against a FakeIrcServer. xUnit builds a new instance per test, so each
 * test gets its own server and client, already connected with #a queued. Events records the raised
 * events in order and Last keeps the newest event's data. Welcome plays registration, and Sync
 * waits until the client has handled earlier lines. Dispose turns AutoReconnect off before closing
 * the server, so the client does not keep reconnecting.
 */
using System.Collections.Generic;
using Brarelor.IRC;
using Xunit;

namespace Cowbell.Tests
{
    public class IRCClientTests : System.IDisposable
    {
        private FakeIrcServer Server = new FakeIrcServer();
        private IRCClient Irc = new IRCClient();
        private List<string> Events = new List<string>();
        private IRCClient.IrcEvent Last;

        public IRCClientTests()
        {
            Irc.IrcServer = "127.0.0.1";
            Irc.IrcPort = Server.Port;
            Irc.IrcNick = "bot";
            Irc.IrcAlternateNick = "bot_";
            Irc.AddChannelToJoin("#a");
            Irc.OnConnect += s => Events.Add("connect");
            Irc.OnBeforeJoinChannels += s => Events.Add("before join");
            Irc.OnDisconnect += s => Events.Add("disconnect");
            Irc.OnJoinChannel += (s, e) => { Events.Add("join"); Last = e; };
            Irc.OnPrivateMessage += (s, e) => { Events.Add("privmsg"); Last = e; };
            Irc.OnStatusMessage += (s, e) => Last = e;
            // Connect runs before Accept: the listener is already started, so the connection waits
            // there until Accept takes it.
            Irc.Connect();
            Server.Accept();
        }

        private void Welcome()
        {
            Server.Expect("NICK bot");
            Server.Expect("USER bot");
            Server.Send(":irc.test 001 bot :Welcome");
            Server.Expect("JOIN #a");
        }

        [Fact]
        public void RegistersThenConnectsAndJoins()
        {
            Welcome();
            // OnConnect comes before OnBeforeJoinChannels, and both before the JOIN is sent.
            Assert.Equal(new[] { "connect", "before join" }, Events);

            Server.Send(":bot!b@h JOIN :#a");
            Server.Sync();
            Assert.Equal(IRCClient.IrcEventType.UserJoinedChannelMe, Last.EventType);
            Assert.Equal(new[] { "#a" }, Irc.Channels);
            Server.Send(":alice!a@h JOIN #a");
            Server.Sync();
            Assert.Equal(IRCClient.IrcEventType.UserJoinedChannel, Last.EventType);
            Assert.Equal("alice", Last.Nick);
        }

        [Fact]
        public void AnswersPing()
        {
            Server.Send("PING :irc.test");
            Server.Expect("PONG :irc.test");
        }

        [Fact]
        public void PrivmsgRaisesOnPrivateMessage()
        {
            Server.Send(":alice!a@host PRIVMSG #a :hello there");
            Server.Sync();
            // No welcome or join happened, so this message is the first event recorded.
            Assert.Equal("privmsg", Events[0]);
            Assert.Equal("alice", Last.Nick);
            Assert.Equal("#a", Last.Target);
            Assert.Equal("hello there", Last.EventData);
        }

        [Fact]
        public void NamesReplyKeepsWhatFollowsOurNick()
        {
            Server.Send(":irc.test 353 bot = #cowbell :alice @bob +carol");
            Server.Sync();
            Assert.Equal("353", Last.StatusId);
            // The text after our nick is kept as sent, colon before the names included.
            Assert.Equal("= #cowbell :alice @bob +carol", Last.EventData);
        }

        [Fact]
        public void DroppedConnectionReconnectsAndRejoins()
        {
            Irc.AutoReconnect = true;
            Welcome();
            // Closing the server side ends the client's read. The client waits ReconnectDelay and
            // connects again, which Accept's 20 seconds cover.
            Server.Drop();
            Server.Accept();
            Assert.Contains("disconnect", Events);
            Welcome();
            // QUIT sets Quitting, so the connection closed by Dispose is not retried.
            Irc.SendRaw("QUIT :done");
        }

        public void Dispose()
        {
            Irc.AutoReconnect = false;
            Server.Dispose();
        }
    }
}
