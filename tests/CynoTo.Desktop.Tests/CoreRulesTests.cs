/*
 * Checks rules that run on in-memory data or a freshly reset database. These are the ordering and
 * cut-off of EntityViewModel.Search, the back-and-forward list of InfoHistoryManager, the status
 * codes HttpValidator treats as server errors, the seed-driven CryptographyManager round trip, and
 * the input checks of the web API managers. InfoHistoryManager keeps its history statically, so
 * its test calls ResetHistory first. The crypto test resets the database before and after its
 * inserts.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CynoTo.Desktop.BLL.WebApiManagers;
using CynoTo.Desktop.DataAccess;
using CynoTo.Desktop.ViewModels;
using Xunit;

namespace CynoTo.Desktop.Tests
{
    /// <summary>
    /// The rules that need no server and no downloaded data.
    /// </summary>
    public class CoreRulesTests
    {
        /// <summary>
        /// Id defaults to 0, so entities in one list may share an id; the tests tell them apart by
        /// Title or by reference.
        /// </summary>
        private static EntityViewModel Entity(string title, int id = 0)
        {
            return new EntityViewModel { Id = id, Title = title, Type = EntityType.Generic };
        }

        [Fact]
        public void SearchPutsPrefixHitsFirstIgnoringSymbolsAndCase()
        {
            var master = new[] { "Xparacet", "Para-Cet 500", "Ibuprofen", "paracetamol" }.Select(t => Entity(t)).ToList();
            var result = new ObservableCollection<EntityViewModel>();

            // Spaces, hyphens and case are ignored, so the two titles starting with paracet come
            // first in master order, Xparacet follows as a substring hit, and Ibuprofen is left
            // out.
            EntityViewModel.Search("PARA cet", master, result);

            Assert.Equal(new[] { "Para-Cet 500", "paracetamol", "Xparacet" }, result.Select(x => x.Title));
        }

        [Fact]
        public void SearchAddsSubstringHitsOnlyUnderFiftyAndNothingForAnEmptyKeyword()
        {
            var master = Enumerable.Range(0, 50).Select(i => Entity("Para" + i)).Append(Entity("Xpara")).ToList();
            var result = new ObservableCollection<EntityViewModel>();

            // Fifty prefix hits already reach the limit, so the substring hit Xpara is not added;
            // substring hits join only while the result holds fewer than fifty.
            EntityViewModel.Search("para", master, result);
            Assert.Equal(50, result.Count);
            Assert.DoesNotContain(result, x => x.Title == "Xpara");

            // The reused collection ends up empty, so an empty keyword clears the earlier fifty
            // entries rather than leaving them.
            EntityViewModel.Search("", master, result);
            Assert.Empty(result);
        }

        [Fact]
        public void InfoHistoryDropsForwardEntriesOnAddAndStaysPutAtItsEnds()
        {
            InfoHistoryManager.ResetHistory();
            var a = Entity("A");
            var b = Entity("B");
            var c = Entity("C");
            var d = Entity("D");
            InfoHistoryManager.AddNewEntity(a);
            InfoHistoryManager.AddNewEntity(b);
            InfoHistoryManager.AddNewEntity(c);

            // Two steps back from C reach A, and a third step at the start stays on A instead of
            // failing.
            Assert.Same(b, InfoHistoryManager.GoToPreviousEntity());
            Assert.Same(a, InfoHistoryManager.GoToPreviousEntity());
            Assert.Same(a, InfoHistoryManager.GoToPreviousEntity());

            // Adding D while positioned at A drops B and C, leaving A then D; going forward from
            // the end returns D again.
            InfoHistoryManager.AddNewEntity(d);
            Assert.Equal(new[] { a, d }, InfoHistoryManager.HistoryEntityList);
            Assert.Same(d, InfoHistoryManager.GoToNextEntity());
        }

        [Fact]
        public void HttpValidatorCountsOnlyFourServerErrorsAndHidesTheDetail()
        {
            var validator = new HttpValidator();
            var serverErrors = new[] { 500, 501, 503, 505 };

            // Of these eight codes only 500, 501, 503 and 505 count as server errors; 502, 504 and
            // the 4xx codes do not.
            foreach (var code in new[] { 400, 404, 500, 501, 502, 503, 504, 505 })
            {
                Assert.Equal(serverErrors.Contains(code), validator.IsServerError((HttpStatusCode)code));
            }
            // With true, GetError gives the request message; without it, the connection message is
            // returned and the passed detail is left out.
            Assert.StartsWith("Your request can't be processed.", validator.GetError("detail", true));
            var connectionError = validator.GetError("secret detail");
            Assert.StartsWith("Can't connect to Server.", connectionError);
            Assert.DoesNotContain("secret detail", connectionError);
        }

        [Fact]
        public void CryptographyRoundTripsUnderTheSeedOfTheHighestInteractionMaster()
        {
            // The seed is 18 bytes, which Base64 encodes to exactly 24 characters with no padding,
            // so text appended after it still leaves a clean prefix; GetSeed must return it from
            // row 9, the highest id, not row 1.
            var seed = "a seed of 18 bytes";
            Database.ResetDatabase(true);
            try
            {
                new InteractionMaster { InteractionMasterId = 1, Severity = "not the seed" }.InsertSync();
                new InteractionMaster { InteractionMasterId = 9, Severity = Convert.ToBase64String(Encoding.UTF8.GetBytes(seed)) + "rest" }.InsertSync();
                Assert.Equal(seed, Database.GetSeed());

                var manager = new CryptographyManager();
                var cipherText = manager.Encrypt("Napa||Beximco");

                // Two encryptions of the same text differ, so the cipher text isn't a fixed
                // function of the plain text, yet a new manager over the same seed decrypts it.
                Assert.NotEqual(cipherText, manager.Encrypt("Napa||Beximco"));
                Assert.Equal("Napa||Beximco", new CryptographyManager().Decrypt(cipherText));
            }
            finally
            {
                Database.ResetDatabase(true);
            }
        }

        [Fact]
        public async Task ManagersRefuseMalformedInputBeforeAnyRequest()
        {
            var authen = new AuthenManager();
            // The test requires each of the seven calls to fail input validation with ReportError,
            // which its name places before any request is sent.
            var actions = new[]
            {
                await authen.LogInAsync(" ", true),
                await authen.LogInAsync("user@example.com", false),
                await authen.RegisterAsync("user@example.com", "Profession*", "First", "Last", "0123"),
                await new SubscriptionManager(null).SubscribeCardNumber(false),
                await new SubscriptionManager("1234-5678").SubscribeCardNumber(false),
                await new TerminalManager().RegisterTerminal("127.0.0.1", "code"),
                await new TerminalManager().RegisterTerminal("127.0.0.1:5081", " ")
            };

            Assert.All(actions, a => Assert.False(a.IsInputValid));
            Assert.All(actions, a => Assert.Equal(ActionType.ReportError, a.ActionDetail));
            // actions[4] is the dashed card number and actions[6] the terminal registration with a
            // blank code.
            Assert.Equal("Please provide a valid scratch card number.", actions[4].Error);
            Assert.Equal("Please enter authentication code.", actions[6].Error);
        }
    }
}
