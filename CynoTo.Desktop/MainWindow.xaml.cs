/*
 * Hosts the startup sequence. The root Grid holds one panel per form, a busy panel and the frame
 * for MainPage, and ShowPanel keeps only the requested child visible. On load the database is
 * created first. Then a StartupViewModel becomes the DataContext, and each of its events is wired
 * to the panel it opens before BeginStartup runs. Button and list handlers pass the user's choice
 * to the view model. The login, register, verification, subscribe and data set handlers go through
 * Begin, which shows the busy panel first. MainPage calls back into ReturnToLogin and
 * ChangeRegion.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CynoTo.Desktop.DataAccess;
using CynoTo.Desktop.ViewModels;

namespace CynoTo.Desktop
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: one panel per startup form of the StartupViewModel,
    /// then the MainPage in a frame.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields
        /// <summary>
        /// Null until MainWindow_Loaded has finished creating the database.
        /// </summary>
        private StartupViewModel _viewModel;
        #endregion

        #region Constructors
        public MainWindow()
        {
            InitializeComponent();
            // Setup waits for Loaded because it awaits the database creation, which a constructor
            // cannot do.
            Loaded += MainWindow_Loaded;
        }
        #endregion

        #region Event Handlers
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Every query needs the tables, so the database comes first.
            await Database.CreateDatabase();

            _viewModel = new StartupViewModel();
            DataContext = _viewModel;
            // Each view model event only switches panels. HideVerifForm goes back to the login
            // panel.
            _viewModel.ShowLoginForm += (s, args) => ShowPanel(loginPanel);
            _viewModel.ShowTerminalForm += (s, args) => ShowPanel(terminalPanel);
            _viewModel.ShowRegisterForm += (s, args) => ShowPanel(registerPanel);
            _viewModel.ShowVerifForm += (s, args) => ShowPanel(verifyPanel);
            _viewModel.HideVerifForm += (s, args) => ShowPanel(loginPanel);
            _viewModel.ShowSubscribeForm += (s, args) => ShowPanel(subscribePanel);
            _viewModel.ShowDataSetsForm += (s, args) => ShowPanel(dataSetsPanel);
            _viewModel.ShowDataSubsetsForm += (s, args) => ShowPanel(dataSubsetsPanel);
            _viewModel.AutoBeginLogin += (s, args) => ShowPanel(busyPanel);
            // Invoke runs the handler on the window's thread, whatever thread raises the event.
            // The new MainPage is created and navigated to there.
            _viewModel.BeginApp += (s, args) => Dispatcher.Invoke(() =>
            {
                appFrame.Navigate(new MainPage());
                ShowPanel(appFrame);
            });
            _viewModel.ResetApp += (s, args) => Dispatcher.Invoke(ReturnToLogin);
            // Startup begins only after every event is subscribed, so no form request is missed.
            _viewModel.BeginStartup();
        }

        private void LogIn_Click(object sender, RoutedEventArgs e) { Begin(_viewModel.BeginLogin); }

        private void LocalServer_Click(object sender, RoutedEventArgs e) { _viewModel.SwitchToTerminal(); }

        /// <summary>
        /// PasswordBox.Password is not a dependency property and cannot be bound, so it is copied
        /// to the view model on each change.
        /// </summary>
        private void ServerCode_Changed(object sender, RoutedEventArgs e) { _viewModel.ServerAuthenCode = serverCodeBox.Password; }

        private void Connect_Click(object sender, RoutedEventArgs e) { Begin(_viewModel.BeginTerminalLogin); }

        private void BackFromTerminal_Click(object sender, RoutedEventArgs e)
        {
            serverCodeBox.Clear();
            _viewModel.BackFromTerminalLogin();
        }

        private void Register_Click(object sender, RoutedEventArgs e) { Begin(_viewModel.BeginRegister); }

        private void BackFromRegister_Click(object sender, RoutedEventArgs e) { _viewModel.BackFromRegister(); }

        private void CheckVerification_Click(object sender, RoutedEventArgs e) { Begin(_viewModel.BeginVerifCheck); }

        private void Resend_Click(object sender, RoutedEventArgs e) { Begin(_viewModel.ResendVerifEmail); }

        private void BackFromVerification_Click(object sender, RoutedEventArgs e) { _viewModel.BackFromVerif(); }

        private void Subscribe_Click(object sender, RoutedEventArgs e) { Begin(_viewModel.BeginSubscribe); }

        private void FreeData_Click(object sender, RoutedEventArgs e) { Begin(_viewModel.BeginDataSetsFetch); }

        private void BackFromSubscribe_Click(object sender, RoutedEventArgs e) { _viewModel.BackFromSubscribe(); }

        private void DataSet_Selected(object sender, SelectionChangedEventArgs e)
        {
            var dataSet = ((ListBox)sender).SelectedItem as DataSetViewModel;
            if (dataSet != null)
            {
                // The lambda captures the picked data set, so the view model gets that item even
                // if the selection changes later.
                Begin(() => _viewModel.SelectDataSet(dataSet));
            }
        }

        private void BackFromDataSet_Click(object sender, RoutedEventArgs e) { _viewModel.BackFromDataSet(); }

        private void DataSubset_Selected(object sender, SelectionChangedEventArgs e)
        {
            var dataSubset = ((ListBox)sender).SelectedItem as DataSetViewModel;
            if (dataSubset != null)
            {
                // Only the subset's id is passed to the view model.
                Begin(() => _viewModel.SelectDataSubset(dataSubset.DataSetId));
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Starts again from the login form, which shows the reset message.
        /// </summary>
        public void ReturnToLogin()
        {
            // The busy panel stays until the restarted startup shows its first form.
            ShowPanel(busyPanel);
            _viewModel.BeginStartup();
        }

        /// <summary>
        /// Lists the data subsets of the downloaded data to choose another one.
        /// </summary>
        public void ChangeRegion()
        {
            // The subset list is refilled from all subsets before its panel is shown.
            _viewModel.DataSubsets = DataSetViewModel.AllSubsets;
            ShowPanel(dataSubsetsPanel);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Shows the busy panel while the view model's call runs; its next form replaces it.
        /// </summary>
        private void Begin(Action call)
        {
            ShowPanel(busyPanel);
            call();
        }

        private void ShowPanel(FrameworkElement panel)
        {
            // Dispatcher.Invoke runs the delegate at once when called on the window's thread, and
            // otherwise waits for that thread to run it.
            Dispatcher.Invoke(() =>
            {
                // Content must be the Grid, and each child is cast to FrameworkElement. If the
                // panel is not one of these children, every child ends up collapsed.
                foreach (FrameworkElement child in ((Grid)Content).Children)
                {
                    child.Visibility = child == panel ? Visibility.Visible : Visibility.Collapsed;
                }
            });
        }
        #endregion
    }
}
