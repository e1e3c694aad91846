using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CynoTo.Desktop.BLL;
using CynoTo.Desktop.BLL.WebApiManagers;
using CynoTo.Desktop.DataAccess;
using CynoTo.Desktop.ViewModels;
using CynoTo.StandIn;
using Xunit;

namespace CynoTo.Desktop.Tests
{
    /// <summary>
    /// The startup jobs end to end, against the stand-in server.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public async Task NewEmailIsVerifiedRegisteredAndSentToSubscribe()
        {
            // StartAsync leaves the view model on the login form with an empty profile, so logging
            // in without agreeing to the terms keeps that form up with a message.
            var driver = await StartupDriver.StartAsync();
            driver.ViewModel.Email = "someone@example.com";
            await driver.Expect("ShowLoginForm", driver.ViewModel.BeginLogin);
            Assert.Equal("Please agree to the terms of service.", driver.ViewModel.LoginMessage);

            // SignUpAsync calls StartAsync again, which resets the application, so this driver
            // replaces the first one rather than continuing it.
            driver = await StartupDriver.SignUpAsync();

            Assert.NotEqual(Guid.Empty, AppProfileManager.Guid);
            Assert.Equal("01711000000", AppProfile.GetProfile(true).PhoneNumber);
            // SignUpAsync ends on the subscribe form, and the current action is expected to agree
            // with it.
            Assert.Equal(ActionType.Subscribe, driver.ViewModel.CurrentAction.ActionDetail);
        }

        [Fact]
        public async Task OnlyAPaidScratchCardDownloadsTheData()
        {
            var driver = await StartupDriver.SignUpAsync();
            var vm = driver.ViewModel;

            // A code the view model does not accept as a scratch card number keeps the subscribe
            // form up with that message.
            vm.SubscriptionCode = "1234-5678";
            await driver.Expect("ShowSubscribeForm", vm.BeginSubscribe);
            Assert.Equal("Please provide a valid scratch card number.", vm.SubscriptionMessage);

            vm.SubscriptionCode = "11112222333344";
            await driver.Expect("ShowSubscribeForm", vm.BeginSubscribe);
            Assert.Contains("not been paid", vm.SubscriptionMessage);

            StandInServer.AddPaidCard("55556666777788", 1);
            vm.SubscriptionCode = "55556666777788";
            await driver.Expect("BeginApp", vm.BeginSubscribe);
            Assert.True(AppProfileManager.IsDataExist);
            Assert.Equal(101, AppProfileManager.SelectedDataSubsetId);
            Assert.NotEmpty(EntityViewModel.Brands);
        }

        [Fact]
        public async Task FreeDataSetsDownloadAndBeginTheApp()
        {
            // Data set 1 has a single subset, so choosing it begins the app with no subsets form;
            // its image file, subset id and startup message are checked below.
            await StartupDriver.DownloadFreeDataSetAsync();
            Assert.True(File.Exists(Path.Combine(AppProfileManager.AppFolderPath, "Images", "ad-warfin.png")));
            Assert.Equal(101, Database.DataSubsetId);
            Assert.Equal("Welcome to the northern catalogue.", AppProfileManager.StartupMessage);

            // Signing up again resets the application; data set 2 has two subsets, so choosing it
            // shows the subsets form, listed as 201 then 202 in that order.
            var driver = await StartupDriver.SignUpAsync();
            var vm = driver.ViewModel;
            await driver.Expect("ShowDataSetsForm", vm.BeginDataSetsFetch);
            await driver.Expect("ShowDataSubsetsForm", () => vm.SelectDataSet(vm.DataSets.Single(x => x.DataSetId == 2)));
            Assert.Equal(new[] { 201, 202 }, vm.DataSubsets.Select(x => x.DataSetId));
            // Choosing 202 should leave Database on that subset with a single brand, "Ace".
            await driver.Expect("BeginApp", () => vm.SelectDataSubset(202));
            Assert.Equal(202, Database.DataSubsetId);
            Assert.Equal("Ace", Assert.Single(EntityViewModel.Brands).Title);
        }

        [Fact]
        public async Task AFailedTokenRequestIsShownAndAFailedTransferResetsTheApp()
        {
            var driver = await StartupDriver.SignUpAsync();
            var vm = driver.ViewModel;
            await driver.Expect("ShowDataSetsForm", vm.BeginDataSetsFetch);
            // The URL is kept so it can be put back after LoseTheServer points the program at a
            // closed port.
            var serverRootUrl = AppProfileManager.ServerRootUrl;
            LoseTheServer();
            // With nothing listening, the selection stays on the data-sets form with a connection
            // message, and the current action stays SelectDataSet so the same selection can be
            // retried.
            await driver.Expect("ShowDataSetsForm", () => vm.SelectDataSet(vm.DataSets.Single(x => x.DataSetId == 1)));
            Assert.StartsWith("Can't connect to Server.", vm.DataSetsMessage);
            Assert.Equal(ActionType.SelectDataSet, vm.CurrentAction.ActionDetail);
            AppProfileManager.ServerRootUrl = serverRootUrl;

            var dataSetFile = StandInServer.DataSetFile(1);
            File.Move(dataSetFile, dataSetFile + ".away");
            try
            {
                await driver.Expect("ResetApp", () => vm.SelectDataSet(vm.DataSets.Single(x => x.DataSetId == 1)));
            }
            finally
            {
                // The file goes back even if the wait times out or the step fails, since later
                // tests download data set 1 from it.
                File.Move(dataSetFile + ".away", dataSetFile);
            }
            Assert.Contains("404", AppProfileManager.ResetMessage);
            Assert.False(AppProfileManager.IsDataExist);
        }

        [Fact]
        public async Task TerminalRegistersOnTheLocalServerAndDownloadsItsData()
        {
            var driver = await StartupDriver.StartAsync();
            var vm = driver.ViewModel;
            // Each bad input below keeps the terminal form up with its own message.
            await driver.Expect("ShowTerminalForm", vm.SwitchToTerminal);

            // "localhost" is refused as an ip address, whereas the configured server's authority,
            // host and port, is accepted below.
            vm.ServerIP = "localhost";
            vm.ServerAuthenCode = "ward-7-pharmacy";
            await driver.Expect("ShowTerminalForm", vm.BeginTerminalLogin);
            Assert.StartsWith("Please enter a valid ip address", vm.TerminalMessage);

            vm.ServerIP = StartupDriver.ServerRootUrl.Authority;
            vm.ServerAuthenCode = " ";
            await driver.Expect("ShowTerminalForm", vm.BeginTerminalLogin);
            Assert.Equal("Please enter authentication code.", vm.TerminalMessage);

            vm.ServerAuthenCode = "wrong code";
            await driver.Expect("ShowTerminalForm", vm.BeginTerminalLogin);
            Assert.Equal("The authentication code is not correct.", vm.TerminalMessage);

            // The right code should begin the app with the server's email and with interactors
            // loaded.
            vm.ServerAuthenCode = "ward-7-pharmacy";
            await driver.Expect("BeginApp", vm.BeginTerminalLogin);
            Assert.Equal("pharmacy@hospital.example", AppProfileManager.Email);
            Assert.NotEmpty(EntityViewModel.Interactors);

            var terminalManager = new TerminalManager();
            // Unregistering the same code succeeds once and is expected to fail the second time.
            Assert.True((await terminalManager.UnregisterTerminal(vm.ServerAuthenCode, false)).IsSuccesful);
            Assert.False((await terminalManager.UnregisterTerminal(vm.ServerAuthenCode, false)).IsSuccesful);
        }

        [Fact]
        public async Task StartWithDataChecksForUpdates()
        {
            await StartupDriver.DownloadFreeDataSetAsync();
            // Cleared so the next assertion shows that a check finding nothing newer leaves it
            // false.
            AppProfileManager.WasUpdateAvailable = false;
            await StartWithDataCheckedLongAgo();
            Assert.Equal("Your data is already up-to-date.", AppProfileManager.NextAction.Error);
            Assert.False(AppProfileManager.WasUpdateAvailable);

            var dataSetFile = StandInServer.DataSetFile(1);
            var modified = File.GetLastWriteTimeUtc(dataSetFile);
            File.SetLastWriteTimeUtc(dataSetFile, DateTime.UtcNow.AddHours(1));
            try
            {
                await StartWithDataCheckedLongAgo();
            }
            finally
            {
                // The old time goes back whatever happens, since later tests use the same file.
                File.SetLastWriteTimeUtc(dataSetFile, modified);
            }
            Assert.Equal(ActionType.Download, AppProfileManager.NextAction.ActionDetail);
            Assert.True(AppProfileManager.WasUpdateAvailable);

            var guid = AppProfileManager.Guid;
            // An unknown Guid, with the last check 8 days back so the check runs, is expected to
            // lead to ResetApp.
            AppProfileManager.Guid = Guid.NewGuid();
            AppProfileManager.LastDataUpdateCheckDate = DateTime.Now.AddDays(-8);
            AppProfileManager.SetProfile();
            Assert.Equal(ActionType.ResetApp, (await new DataManager().InitialCheckForUpdate()).ActionDetail);

            // Offline with the real Guid, 40 days without a check also leads to ResetApp, and the
            // error names those 40 days.
            LoseTheServer();
            AppProfileManager.Guid = guid;
            AppProfileManager.LastDataUpdateCheckDate = DateTime.Now.AddDays(-40);
            AppProfileManager.SetProfile();
            var offline = await new DataManager().InitialCheckForUpdate();
            Assert.Equal(ActionType.ResetApp, offline.ActionDetail);
            Assert.Contains("not been updated for 40 days", offline.Error);
        }

        /// <summary>
        /// Points the program at a loopback port that nothing listens on, as when the connection
        /// is lost.
        /// </summary>
        private static void LoseTheServer()
        {
            // Port 0 lets the system pick a free port; stopping the listener after reading it
            // leaves that port with nothing listening.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            AppProfileManager.ServerRootUrl = new Uri("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/api/");
            closed.Stop();
        }

        /// <summary>
        /// Starts with data whose last update check is older than its interval, so the check runs
        /// and the app begins.
        /// </summary>
        private static async Task StartWithDataCheckedLongAgo()
        {
            AppProfileManager.LastDataUpdateCheckDate = DateTime.Now.AddDays(-8);
            AppProfileManager.SetProfile();
            // Unlike StartAsync, a bare driver only subscribes to the view model's events and
            // resets nothing, so the downloaded data stays.
            var driver = new StartupDriver();
            await driver.Expect("BeginApp", driver.ViewModel.BeginStartup);
        }

        [Fact]
        public async Task DownloadDataAndResetApplication()
        {
            await StartupDriver.DownloadFreeDataSetAsync();
            var dataManager = new DataManager();
            // This installation may download data set 1 again, but data set 7 is refused with a
            // Subscribe action and a message.
            Assert.Equal(ActionType.DownloadData, (await dataManager.DownloadData(AppProfileManager.DeviceId, 1)).ActionDetail);
            var refused = await dataManager.DownloadData(AppProfileManager.DeviceId, 7);
            Assert.Equal(ActionType.Subscribe, refused.ActionDetail);
            Assert.Equal("This data set is not available to this installation.", refused.Error);

            // After the reset, AppProfileManager.Email is null while the stored profile's email is
            // blank, and data flag, subsets and categories are cleared.
            await AppProfileManager.ResetApplication();

            Assert.False(AppProfileManager.IsDataExist);
            Assert.Null(AppProfileManager.Email);
            Assert.Empty(DataSubset.GetAll());
            Assert.Empty(Category.GetAllNames());
            Assert.Equal("", AppProfile.GetProfile(true).Email);
        }
    }
}
