/*
 * Runs cbc's entry point in-process against a fresh copy of the program folder and checks what it
 * prints. The account test then reads the copy's storage directly: it expects exactly one row,
 * with a password stored in another form that the user manager still accepts. The other tests pair
 * cbc with a FakeIrcServer. After start, the test accepts the service's connection and plays
 * registration before status reads Running, and quit passes its message to the server as the QUIT
 * reason.
 */
using System.Data;
using System.IO;
using Brarelor.Cowbell;
using Xunit;

namespace Cowbell.Tests
{
    /// <summary>
    /// cbc's own Main, from a copy of the program folder; the service it starts runs in its own process.
    /// </summary>
    [Collection("1 service process")]
    public class CbcTests
    {
        [Fact]
        public void CreateAccountAddsARowOrRefuses()
        {
            // No IRC server is needed here, so the port in the config stays 6667.
            string dir = Layout.Copy(6667);
            CowbellStorageManager storage = new CowbellStorageManager("cowbell", Path.Combine(dir, "Data"));
            // The copy starts with no accounts, whatever the program folder holds.
            storage.ExecSql("DELETE FROM accounts");
            Assert.Contains("Account Created.", Layout.Cbc(dir, "create-account", "alice", "secret", "administrator", "alice@example.org"));
            // An unknown level name fails to parse, and cbc prints the parser's message instead of
            // creating the account; that is why one row is expected below.
            Assert.Contains("Requested value 'wizard' was not found.", Layout.Cbc(dir, "create-account", "bob", "pw", "wizard", "b@x"));
            Assert.Contains("Usage: cbc create-account username password level email", Layout.Cbc(dir, "create-account"));

            DataTable accounts = storage.GetRecords("accounts");
            Assert.Equal(1, accounts.Rows.Count);
            Assert.Equal("alice", accounts.Rows[0]["acc_name"]);
            Assert.NotEqual("secret", accounts.Rows[0]["acc_password"]);
            Assert.True(new CowbellUserManager(null, null, false, storage).Authenticate("alice", "secret"));
            // The level is read back as a 64-bit integer; 6 is what administrator is stored as.
            Assert.Equal(6L, accounts.Rows[0]["acc_level"]);
        }

        [Fact]
        public void StatusStartAndQuitWithAMessage()
        {
            using (FakeIrcServer server = new FakeIrcServer())
            {
                string dir = Layout.Copy(server.Port);
                Assert.Contains("Cowbell Service Status: Stopped", Layout.Cbc(dir));
                try
                {
                    Assert.Contains("Cowbell Service Started.", Layout.Cbc(dir, "start"));
                    server.Accept();
                    server.Register("@Cowbell");
                    Assert.Contains("Cowbell Service Status: Running", Layout.Cbc(dir));
                    // A second start is refused while the service runs.
                    Assert.Contains("Cowbell can not be started in this state.", Layout.Cbc(dir, "start"));
                    Assert.Contains("Cowbell Service Stopped.", Layout.Cbc(dir, "quit", "Gone fishing"));
                    server.Expect("QUIT :Gone fishing");
                    Assert.Contains("Cowbell Service Status: Stopped", Layout.Cbc(dir));
                }
                finally
                {
                    // Quits again whatever happened, so a failed assertion does not leave the
                    // service process running for later tests. The output is ignored when the
                    // service has already stopped.
                    Layout.Cbc(dir, "quit");
                }
            }
        }

        [Fact]
        public void RestartLeavesTheServiceRunning()
        {
            using (FakeIrcServer server = new FakeIrcServer())
            {
                string dir = Layout.Copy(server.Port);
                try
                {
                    Layout.Cbc(dir, "start");
                    server.Accept();
                    server.Register("@Cowbell");
                    // Restart makes a new connection to the same fake server, which has to be
                    // accepted and registered again before the status check.
                    Layout.Cbc(dir, "restart");
                    server.Accept();
                    server.Register("@Cowbell");
                    Assert.Contains("Cowbell Service Status: Running", Layout.Cbc(dir));
                }
                finally
                {
                    Layout.Cbc(dir, "quit");
                }
            }
        }
    }
}
