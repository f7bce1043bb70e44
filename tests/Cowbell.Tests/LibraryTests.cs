/*
 * Exercises the storage, config and user managers that the running service handed to one loaded
 * plugin, calling them directly rather than through IRC. Each test takes its manager from the same
 * CowbellUtility, so what it writes lands in the Data folder the service itself uses. The xUnit
 * collection shares one ServiceFixture with PluginTests, and tests in one collection do not run in
 * parallel.
 */
using System;
using System.Data;
using System.IO;
using Brarelor.Cowbell;
using Xunit;

namespace Cowbell.Tests
{
    /// <summary>
    /// Brarelor.Cowbell's public calls through the CowbellUtility that the service hands to a plugin.
    /// </summary>
    [Collection("2 service in this process")]
    public class LibraryTests
    {
        /// <summary>
        /// Kept for its Dir, the folder the service was laid out in, which the config test needs to
        /// open a second manager over the same Data folder.
        /// </summary>
        private ServiceFixture Fixture;
        private CowbellUtility Utility;

        public LibraryTests(ServiceFixture fixture)
        {
            Fixture = fixture;
            // Every manager used below comes from the plugin loaded under this name.
            Utility = fixture.Utility("Cowbell Calculator");
        }

        [Fact]
        public void StorageReadsAndSavesRecords()
        {
            CowbellStorageManager sm = Utility.StorageManager;
            // After Reset, SaveRecords throws the exception asserted below instead of writing, so
            // code that saves straight after resetting must mind this order.
            sm.Reset();
            Exception none = Assert.Throws<Exception>(() => sm.SaveRecords("notes", new DataTable()));
            Assert.Equal("No transaction was begun.", none.Message);

            sm.ExecSql("CREATE TABLE notes (note_id INTEGER PRIMARY KEY, note_text TEXT, note_date DATETIME)");
            DataTable dt = sm.GetSchema("notes");
            // GetSchema gives an empty table whose columns follow the CREATE TABLE order, which
            // the positional Rows.Add calls below rely on.
            Assert.Equal(new[] { "note_id", "note_text", "note_date" }, new[] { dt.Columns[0].ColumnName, dt.Columns[1].ColumnName, dt.Columns[2].ColumnName });
            foreach (string text in new[] { "first", "second" })
            {
                // A fresh schema table on each pass holds only the new row, so the first note is
                // not saved twice. Both rows pass 0 as note_id, yet two rows come back, so the key
                // is not taken from that value.
                dt = sm.GetSchema("notes");
                dt.Rows.Add(0, text, DateTime.Today);
                sm.SaveRecords("notes", dt);
            }

            dt = sm.GetRecords("notes");
            Assert.Equal(2, dt.Rows.Count);
            // The DATETIME column reads back as a DateTime equal to the one saved.
            Assert.Equal(DateTime.Today, dt.Rows[0]["note_date"]);
            dt.Rows[0]["note_text"] = "changed";
            dt.Rows[1].Delete();
            // One save carries both the edit and the deletion; afterwards one row remains, and it
            // holds the changed text.
            sm.SaveRecords("notes", dt);

            dt = sm.GetRecords("notes", "note_text = 'changed'");
            Assert.Equal(1, dt.Rows.Count);
            // COUNT(*) comes back as a long, so the expected value is 1L; an int 1 would not
            // compare equal.
            Assert.Equal(1L, sm.GetCustomData("SELECT COUNT(*) FROM notes").Rows[0][0]);
            Exception bad = Assert.Throws<Exception>(() => sm.GetRecords("notes", "note_text = = 1"));
            // The filter is appended after WHERE, and the whole composed statement appears in the
            // error message.
            Assert.Equal("Invalid SQL: SELECT * FROM notes WHERE note_text = = 1", bad.Message);
        }

        [Fact]
        public void ConfigValuesAreKeptPerChannel()
        {
            CowbellConfigManager cm = Utility.ConfigManager;
            // Calls without a channel set the value shared by all channels; the later "hi"
            // replaces "hello".
            cm.SetValue("greeting", "hello");
            cm.SetValue("topic", "tea", "#cowbell");
            cm.SetValue("topic", "coffee", "#other");
            cm.SetValue("greeting", "hi");
            cm.SetValue("greeting", "hey", "#cowbell");

            // A separately built manager over the same Data folder reads the values back, so these
            // assertions pass only if SetValue stored them and did not just hold them in cm.
            CowbellConfigManager again = new CowbellConfigManager("{2F938470-00F0-47b1-8F4A-B429B3EEED30}", Path.Combine(Fixture.Dir, "Data"));
            Assert.Equal("hi", again.GetValue("greeting"));
            Assert.Equal("hey", again.GetValue("greeting", "#cowbell"));
            // #other has no greeting of its own and falls back to the channel-less "hi". The
            // reverse does not hold: topic exists only per channel, so asking without a channel
            // gives an empty string, as an unknown key does.
            Assert.Equal("hi", again.GetValue("greeting", "#other"));
            Assert.Equal("tea", again.GetValue("topic", "#cowbell"));
            Assert.Equal("coffee", again.GetValue("topic", "#other"));
            Assert.Equal("", again.GetValue("topic"));
            Assert.Equal("", again.GetValue("nosuch"));
        }

        [Fact]
        public void AccountsAreCreatedAuthenticatedAndLevelled()
        {
            CowbellUserManager um = Utility.UserManager;
            Assert.True(um.CreateAccount("una", "pw", "una@example.org"));
            // A duplicate name throws rather than returning false.
            Assert.Equal("The account name already exists.", Assert.Throws<Exception>(() => um.CreateAccount("una", "x", "x")).Message);
            Assert.True(um.Authenticate("una", "pw"));
            Assert.False(um.Authenticate("una", "wrong"));
            // The stored password differs from "pw", yet Authenticate accepts "pw", so the
            // password is kept in a changed form.
            Assert.NotEqual("pw", um.GetAccountProperty("una", "acc_password"));
            int id = um.GetAccountID("una");
            Assert.True(id > 0);
            Assert.Equal("una@example.org", um.GetAccountProperty("una", "acc_email"));

            CowbellUser boss = new CowbellUser("boss");
            boss.Channels.Add(new CowbellChannelMembership("#cowbell", CowbellUserLevel.Operator, true));
            // boss is an operator in #cowbell but not authenticated, and that check fails first
            // even though una exists.
            Assert.Equal("Calling user must be logged in.", Assert.Throws<Exception>(() => um.SetUserLevel(boss, "#cowbell", "una", CowbellUserLevel.Voice)).Message);
            boss.Authenticated = true;
            // Administrator is above boss's own Operator level, so the request is refused.
            Assert.Equal("You cannot set the user level of another user that high.", Assert.Throws<Exception>(() => um.SetUserLevel(boss, "#cowbell", "una", CowbellUserLevel.Administrator)).Message);
            Assert.Equal("The target account does not exist.", Assert.Throws<Exception>(() => um.SetUserLevel(boss, "#cowbell", "nobody", CowbellUserLevel.Voice)).Message);
            // Giving boss una's ID makes the target the caller himself, which is refused; the ID
            // goes back to 0 so the next call succeeds.
            boss.UserID = id;
            Assert.Equal("You cannot set your own user level.", Assert.Throws<Exception>(() => um.SetUserLevel(boss, "#cowbell", "una", CowbellUserLevel.Voice)).Message);
            boss.UserID = 0;

            Assert.True(um.SetUserLevel(boss, "#cowbell", "una", CowbellUserLevel.Voice));
            CowbellUser una = new CowbellUser("una");
            una.UserID = id;
            // A CowbellUser carrying only the name and the matching ID is enough to read the level
            // back.
            Assert.Equal(CowbellUserLevel.Voice, um.GetAccountChannelLevel("#cowbell", una));

            // Only a controller sets or changes the level of a user at or above the caller's own.
            CowbellUser ctl = new CowbellUser("ctl");
            ctl.Channels.Add(new CowbellChannelMembership("#cowbell", CowbellUserLevel.Controller, true));
            ctl.Authenticated = true;
            um.CreateAccount("vic", "pw", "vic@example.org");
            Assert.True(um.SetUserLevel(ctl, "#cowbell", "vic", CowbellUserLevel.Operator));
            // vic is now an Operator, the same level as boss, so boss cannot even lower vic to
            // User.
            Assert.Equal("You cannot set the user level of a user at or above your own level.", Assert.Throws<Exception>(() => um.SetUserLevel(boss, "#cowbell", "vic", CowbellUserLevel.User)).Message);
            Assert.True(um.SetUserLevel(ctl, "#cowbell", "vic", CowbellUserLevel.Controller));
            // The level is stored as its number: Controller as 7 here, User as 1 below.
            Assert.Equal("7", um.GetAccountProperty("vic", "acc_level"));
            Assert.True(um.SetUserLevel(ctl, "#cowbell", "vic", CowbellUserLevel.User));
            Assert.Equal("1", um.GetAccountProperty("vic", "acc_level"));
        }
    }
}
