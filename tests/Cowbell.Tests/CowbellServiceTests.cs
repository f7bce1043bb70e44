using Xunit;

namespace Cowbell.Tests
{
    [Collection("2 service in this process")]
    public class CowbellServiceTests
    {
        private FakeIrcServer Server;

        public CowbellServiceTests(ServiceFixture fixture)
        {
            Server = fixture.Server;
        }

        [Fact]
        public void CalcAnswersInTheChannel()
        {
            Server.Say("plain", "#cowbell", "!calc 2+3");
            Server.Expect("PRIVMSG #cowbell :Result: 5");
            Server.Say("plain", "#cowbell", "!calc abc");
            Server.Expect("PRIVMSG #cowbell :I was unable to calculate that equation.");
        }
    }
}
