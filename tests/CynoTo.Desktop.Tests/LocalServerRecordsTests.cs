/*
 * Exercises the records the local server keeps for terminals, tokens and request history through
 * their data-access methods. Terminals are added, verified against their last request time,
 * updated by device identifier, listed and deleted, and IsUpdateRequired compares a terminal's
 * download date with the server's newest data. Tokens are generated, looked up and disabled, and
 * stored request history decides whether a request time is valid. The terminal tests call
 * Database.ResetDatabase first, while the request test clears its own table.
 */
using System;
using System.Linq;
using CynoTo.Desktop.DataAccess;
using Xunit;

namespace CynoTo.Desktop.Tests
{
    /// <summary>
    /// The local server's records: the data-access calls of the hospital's local server program.
    /// </summary>
    public class LocalServerRecordsTests
    {
        /// <summary>
        /// Device identifier, IP address and computer name all derive from name, so two terminals
        /// built with the same name share an IP address.
        /// </summary>
        private static Terminal NewTerminal(string name, DateTime lastRequest)
        {
            return new Terminal { DeviceIdentifier = "device-" + name, IPAddress = "127.0.1." + name, ComputerName = "PC-" + name, LastRequestTime = lastRequest };
        }

        [Fact]
        public void TerminalsAreAddedVerifiedListedAndDeleted()
        {
            Database.ResetDatabase();
            var now = new DateTime(2026, 12, 1, 10, 0, 0);
            Assert.True(Terminal.AddTerminal(NewTerminal("1", now)).IsSuccesful);
            // A second terminal with the same IP address is refused with a reason text.
            var sameIp = Terminal.AddTerminal(NewTerminal("1", now));
            Assert.False(sameIp.IsSuccesful);
            Assert.Equal("This IP address is already registered.", sameIp.Reason);

            // first is a new object with the stored terminal's fields; it verifies up to 60
            // seconds after the last request time and fails at 61.
            var first = NewTerminal("1", now);
            Assert.True(first.VerifyTerminal(now.AddSeconds(60), true));
            Assert.False(first.VerifyTerminal(now.AddSeconds(61), true));
            // A terminal that was never added fails even at its own request time.
            Assert.False(NewTerminal("9", now).VerifyTerminal(now, true));

            // Moving the last request time forward five minutes makes verification pass at that
            // new time.
            Assert.True(first.UpdateLastRequestTime(now.AddMinutes(5)));
            Assert.True(first.VerifyTerminal(now.AddMinutes(5), true));
            Assert.True(Terminal.AddOrUpdateTerminal(NewTerminal("2", now.AddMinutes(1))).IsSuccesful);
            // Reusing device-2 makes AddOrUpdateTerminal update that terminal instead of adding a
            // third, so the list then holds the first terminal and the moved one.
            var moved = NewTerminal("3", now.AddMinutes(2));
            moved.DeviceIdentifier = "device-2";
            Assert.True(Terminal.AddOrUpdateTerminal(moved).IsSuccesful);

            var terminals = Terminal.GetAllTerminals();
            Assert.Equal(new[] { "127.0.1.1", "127.0.1.3" }, terminals.Select(x => x.IPAddress));
            Assert.Equal(now.AddMinutes(5), terminals[0].LastRequestTime);

            // Deleting removes the terminal and its RequestHistory rows, and the deleted terminal
            // no longer verifies.
            Assert.True(first.Delete().IsSuccesful);
            Assert.False(first.VerifyTerminal(now.AddMinutes(5), true));
            Assert.Single(Terminal.GetAllTerminals());
            using (var dbConnection = Database.DBConnection)
            {
                Assert.Empty(dbConnection.Table<RequestHistory>().Where(x => x.TerminalId == first.TerminalId).ToList());
            }
        }

        [Fact]
        public void UpdateIsRequiredUntilTheTerminalHasDownloadedTheServersNewestData()
        {
            Database.ResetDatabase();
            var terminal = NewTerminal("4", DateTime.Now);
            Assert.True(Terminal.AddTerminal(terminal, true).IsSuccesful);
            Assert.True(Terminal.IsUpdateRequired("device-4", new DateTime(2026, 12, 3)));
            // After a download date is set, an update is required only when the newest data is
            // later: two days after the download needs one, a day before does not, and an unknown
            // device gives null.
            terminal.UpdateDownloadDate(new DateTime(2026, 12, 1));

            Assert.True(Terminal.IsUpdateRequired("device-4", new DateTime(2026, 12, 3)));
            Assert.False(Terminal.IsUpdateRequired("device-4", new DateTime(2026, 11, 30)));
            Assert.Null(Terminal.IsUpdateRequired("unknown device", new DateTime(2026, 12, 3)));
        }

        [Fact]
        public void TokensAreGeneratedFoundAndDisabled()
        {
            var token = new Token { IPAddress = "127.0.1.5", ExpiryTimeStamp = DateTime.Now.AddHours(1).ToString() };

            var content = token.GenerateToken();

            // The generated content is 32 characters and leads back to the token's IP address
            // through Token.Get.
            Assert.Equal(32, content.Length);
            Assert.Equal("127.0.1.5", Token.Get(content).IPAddress);
            // The same IP address with a different expiry gives different content.
            Assert.NotEqual(content, new Token { IPAddress = "127.0.1.5", ExpiryTimeStamp = "" }.GenerateToken());
            token.DisableToken();
            // A disabled token still returns an object, with TokenId 0, while a blank string
            // returns null.
            Assert.Equal(0, Token.Get(content).TokenId);
            Assert.Null(Token.Get(" "));
        }

        [Fact]
        public void RequestTimeIsValidWhenStoredForTheTerminal()
        {
            var now = new DateTime(2026, 12, 1, 10, 0, 0);
            using (var dbConnection = Database.DBConnection)
            {
                // This test does not reset the database, so old rows are deleted before three
                // request times a minute apart are stored for terminal 7.
                dbConnection.DeleteAll<RequestHistory>();
                dbConnection.InsertAll(new[] { now, now.AddMinutes(1), now.AddMinutes(2) }.Select(x => new RequestHistory { TerminalId = 7, RequestTime = x }));

                Assert.True(new RequestHistory { TerminalId = 7, RequestTime = now.AddMinutes(2) }.IsValidRequestTime(dbConnection));
                Assert.False(new RequestHistory { TerminalId = 8, RequestTime = now }.IsValidRequestTime(dbConnection));
                // With the extra argument 2, the newest stored time still passes while the oldest
                // of the three fails.
                Assert.True(new RequestHistory { TerminalId = 7, RequestTime = now.AddMinutes(2) }.IsValidRequestTime(dbConnection, 2));
                Assert.False(new RequestHistory { TerminalId = 7, RequestTime = now }.IsValidRequestTime(dbConnection, 2));
            }
        }
    }
}
