using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Channels;
using System.Threading.Tasks;
using CynoTo.Desktop.BLL;
using CynoTo.Desktop.DataAccess;
using CynoTo.Desktop.ViewModels;
using CynoTo.StandIn;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace CynoTo.Desktop.Tests
{
    /// <summary>
    /// Drives a StartupViewModel as the main window does: it records the forms the view model asks
    /// for, in order, against the stand-in server that it starts on the program's configured
    /// address.
    /// </summary>
    internal class StartupDriver
    {
        private static WebApplication _server;
        private readonly Channel<string> _raised = Channel.CreateUnbounded<string>();

        public StartupViewModel ViewModel { get; } = new StartupViewModel();

        public StartupDriver()
        {
            foreach (var e in typeof(StartupViewModel).GetEvents().Where(x => x.EventHandlerType == typeof(EventHandler)))
            {
                var name = e.Name;
                e.AddEventHandler(ViewModel, new EventHandler((sender, args) => _raised.Writer.TryWrite(name)));
            }
        }

        public static Uri ServerRootUrl { get { return new Uri(CynoToConfig.GetConfig(ConfigTitle.serverRootUrl)); } }

        /// <summary>
        /// A fresh installation: the stand-in runs and the profile and database are empty.
        /// </summary>
        public static async Task<StartupDriver> StartAsync()
        {
            if (_server == null)
            {
                _server = StandInServer.Start(new[] { "--urls", ServerRootUrl.GetLeftPart(UriPartial.Authority) });
                await _server.StartAsync();
            }
            await AppProfileManager.ResetApplication();
            var driver = new StartupDriver();
            await driver.Expect("ShowLoginForm", () => driver.ViewModel.BeginStartup());
            return driver;
        }

        /// <summary>
        /// Runs the step and waits for the next form it asks for.
        /// </summary>
        public async Task Expect(string form, Action step)
        {
            step();
            var raised = await _raised.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal(form, raised);
        }

        /// <summary>
        /// A new email logs in, has the verification email resent, is verified through the
        /// stand-in's link, registers its details and reaches the subscribe form.
        /// </summary>
        public static async Task<StartupDriver> SignUpAsync()
        {
            var driver = await StartAsync();
            var vm = driver.ViewModel;
            vm.Email = Guid.NewGuid().ToString("N") + "@example.com";
            vm.IsTosAgreed = true;
            await driver.Expect("ShowVerifForm", vm.BeginLogin);

            await driver.Expect("ShowVerifForm", vm.BeginVerifCheck);
            Assert.Contains("not been verified", vm.VerifMessage);
            await driver.Expect("ShowVerifForm", vm.ResendVerifEmail);
            using (var client = new HttpClient())
            {
                (await client.GetAsync(AppProfileManager.ServerRootUrl + "authen/verifyemail/" + AppProfileManager.Guid)).EnsureSuccessStatusCode();
            }
            await driver.Expect("ShowRegisterForm", vm.BeginVerifCheck);

            vm.FirstName = "Rahim";
            vm.LastName = "Uddin";
            vm.PhoneNumber = "01711000000";
            vm.SelectedProfession = "Doctor";
            await driver.Expect("ShowSubscribeForm", vm.BeginRegister);
            return driver;
        }

        /// <summary>
        /// Signs up and downloads the northern free data set (1), whose only subset begins the app.
        /// </summary>
        public static async Task DownloadFreeDataSetAsync()
        {
            var driver = await SignUpAsync();
            await driver.Expect("ShowDataSetsForm", driver.ViewModel.BeginDataSetsFetch);
            await driver.Expect("BeginApp", () => driver.ViewModel.SelectDataSet(driver.ViewModel.DataSets.Single(x => x.DataSetId == 1)));
        }
    }
}
