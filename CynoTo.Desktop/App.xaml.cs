/*
 * Allows one running copy of the application per machine by taking a named mutex at startup. On
 * exit it adjusts the stored update-check date, saves the entity view state and releases the
 * mutex. The static mutex field links the startup check to the exit handler.
 */
using System;
using System.Threading;
using System.Windows;
using CynoTo.Desktop.BLL;
using CynoTo.Desktop.ViewModels;

namespace CynoTo.Desktop
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Fields
        /// <summary>
        /// The Global\\ prefix makes the name visible across user sessions, not just the current
        /// one.
        /// </summary>
        private const string mutexName = "Global\\f082b5ef-2524-420a-8fb3-c7f3d03e98fc";

        // Without a static reference to the mutex, it may be inadvertently garbage
        // collected while we still need it.
        private static Mutex _mutualExclusiveLock;
        #endregion

        #region Constructors
        public App()
        {
            Exit += App_Exit;
        }
        #endregion

        #region Event Handlers
        private void App_Exit(object sender, ExitEventArgs e)
        {
            // Example with an interval of 7 days: a check date of day 10 becomes day 3.
            if (AppProfileManager.WasUpdateAvailable && AppProfileManager.LastDataUpdateCheckDate - AppProfileManager.LastDataDownloadDate >= TimeSpan.FromHours(1))
            {
                AppProfileManager.LastDataUpdateCheckDate -= TimeSpan.FromDays(AppProfileManager.UpdateCheckInterval);
                AppProfileManager.SetProfile();
            }

            EntityViewModel.SaveState();

            // The field is null when startup found another instance, so only the owning instance
            // releases the mutex.
            if (_mutualExclusiveLock != null)
            {
                try
                {
                    _mutualExclusiveLock.ReleaseMutex();
                    _mutualExclusiveLock.Dispose();
                }
                finally
                {
                    // The field is cleared even if releasing throws, so a later exit pass skips
                    // it.
                    _mutualExclusiveLock = null;
                }
            }
        }
        #endregion

        #region Base Class Overrides
        protected override void OnStartup(StartupEventArgs e)
        {
            // This runs before the base startup, so a duplicate instance requests shutdown first.
            ExitIfAnotherInstanceRunning();

            base.OnStartup(e);
        }
        #endregion

        #region Private Methods
        private static void ExitIfAnotherInstanceRunning()
        {
            bool IsNewInstance;
            string AppName = String.Empty;

            // Passing true makes a new instance own the mutex until App_Exit releases it.
            _mutualExclusiveLock = new Mutex(true, mutexName, out IsNewInstance);

            if (!IsNewInstance)
            {
                try
                {
                    _mutualExclusiveLock.Dispose();
                    AppName = AppDomain.CurrentDomain.FriendlyName;
                    AppName = String.IsNullOrWhiteSpace(AppName) ? "CynoTo" : System.IO.Path.GetFileNameWithoutExtension(AppName);
                }
                finally
                {
                    _mutualExclusiveLock = null;

                    MessageBoxResult result = MessageBox.Show(string.Format("{0} is already running on this machine.", AppName), "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.OK)
                    {
                        App.Current.Shutdown();
                    }
                    else
                    {
                        App.Current.Shutdown();
                    }
                }
            }
        }
        #endregion
    }
}
