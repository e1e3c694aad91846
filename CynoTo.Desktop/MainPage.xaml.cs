/*
 * Runs the main screen once data is downloaded. An interactor search feeds the interaction list,
 * and an info search shows picked entities in detail and records them for back and forward
 * navigation. A filter search runs over the category chosen from the shown entity. All three
 * searches share one Search method serialized by _searchLock, and _shownEntity keeps the entity
 * last shown for the filter button. A DispatcherTimer started on load asks DataManager for updates
 * every hour. A ResetApp answer, like the reset button, resets the data and returns to
 * MainWindow's login, while the region button stops the timer and opens MainWindow.ChangeRegion.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CynoTo.Desktop.BLL;
using CynoTo.Desktop.BLL.WebApiManagers;
using CynoTo.Desktop.DataAccess;
using CynoTo.Desktop.ViewModels;

namespace CynoTo.Desktop
{
    /// <summary>
    /// Interaction logic for MainPage.xaml: the interaction check and the drug information over
    /// the downloaded data.
    /// </summary>
    public partial class MainPage : Page
    {
        #region Fields
        /// <summary>
        /// A DispatcherTimer ticks on the page's UI thread, so its handler can update controls
        /// directly. It is started in Page_Loaded and stopped through StopUpdateCheckTimer.
        /// </summary>
        private readonly DispatcherTimer _updateCheckTimer;
        /// <summary>
        /// Info results have their own collection, while the interactor and filter searches fill
        /// EntityViewModel's static collections.
        /// </summary>
        private readonly ObservableCollection<EntityViewModel> _infoResults = new ObservableCollection<EntityViewModel>();
        // The searches fill shared collections on a worker thread, so they run one at a time.
        private readonly SemaphoreSlim _searchLock = new SemaphoreSlim(1);
        /// <summary>
        /// Set only by ShowInfo and read by Filter_Click. The filter button is collapsed on load
        /// and shown only by ShowInfo, so the button is hidden while this is still null.
        /// </summary>
        private EntityViewModel _shownEntity;
        #endregion

        #region Constructors
        public MainPage()
        {
            InitializeComponent();
            // The first tick comes one hour after Start, not at once.
            _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            _updateCheckTimer.Tick += UpdateCheckTimer_Tick;
        }
        #endregion

        #region Public Methods
        public void StopUpdateCheckTimer()
        {
            _updateCheckTimer.Stop();
        }
        #endregion

        #region Event Handlers
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(AppProfileManager.StartupMessage))
            {
                var dialog = new DialogWindow { Owner = Window.GetWindow(this) };
                dialog.messageBlock.Text = AppProfileManager.StartupMessage;
                // ShowDialog is modal, so the rest of the page setup waits until the message is
                // closed.
                dialog.ShowDialog();
            }

            ShowNotice(AppProfileManager.NextAction);
            // Changing region is offered only when more than one data subset exists.
            changeRegionButton.Visibility = AppProfileManager.AllSubsets.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            filterButton.Visibility = Visibility.Collapsed;
            selectedInteractors.ItemsSource = EntityViewModel.SelectedInteractors;
            RefreshInteractions();
            _updateCheckTimer.Start();
        }

        private async void UpdateCheckTimer_Tick(object sender, EventArgs e)
        {
            var action = await new DataManager().InitialCheckForUpdate();

            // The action's error text is kept as the reset message for the login form before the
            // app is reset. Any other answer only changes the notice, and only for Verify or
            // Download.
            if (action.ActionDetail == ActionType.ResetApp)
            {
                AppProfileManager.ResetMessage = action.Error;
                await ResetAndReturnToLogin();
            }
            else
            {
                ShowNotice(action);
            }
        }

        private async void InteractorSearch_Changed(object sender, TextChangedEventArgs e)
        {
            // Each keystroke starts a search. _searchLock makes each one wait until the previous
            // search has finished.
            await Search(interactorResults, interactorSearchBox.Text, EntityViewModel.Interactors, EntityViewModel.PrimaryFilteredEntities);
        }

        private void Interactor_Selected(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also fires when the selection is cleared, for example when Search
            // replaces ItemsSource. SelectedItem is then null and nothing happens.
            var interactor = interactorResults.SelectedItem as EntityViewModel;
            if (interactor != null)
            {
                EntityViewModel.SelectInteractor(interactor);
                RefreshInteractions();
            }
        }

        private void RemoveInteractor_Click(object sender, RoutedEventArgs e)
        {
            // The remove button sits in an item of the selected-interactors list, so its
            // DataContext is the interactor to drop.
            EntityViewModel.SelectedInteractors.Remove((EntityViewModel)((Button)sender).DataContext);
            RefreshInteractions();
        }

        private async void InfoSearch_Changed(object sender, TextChangedEventArgs e)
        {
            await Search(infoResults, infoSearchBox.Text, EntityViewModel.InfoSearchEntities, _infoResults);
        }

        private async void FilterSearch_Changed(object sender, TextChangedEventArgs e)
        {
            // The filter search has nothing to search until Filter_Click has set
            // SecondarySearchMaster.
            if (EntityViewModel.SecondarySearchMaster != null)
            {
                await Search(filterResults, filterSearchBox.Text, EntityViewModel.SecondarySearchMaster, EntityViewModel.SecondaryFilteredEntities);
            }
        }

        private void InfoEntity_Selected(object sender, SelectionChangedEventArgs e)
        {
            var entity = ((ListBox)sender).SelectedItem as EntityViewModel;
            if (entity != null)
            {
                // A picked entity is added to the history before it is shown. Previous and Next
                // only move through the history and add nothing.
                InfoHistoryManager.AddNewEntity(entity);
                ShowInfo(entity);
            }
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            // A null history means nothing has been shown yet, so there is nowhere to move.
            if (InfoHistoryManager.HistoryEntityList != null)
            {
                ShowInfo(InfoHistoryManager.GoToPreviousEntity());
            }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (InfoHistoryManager.HistoryEntityList != null)
            {
                ShowInfo(InfoHistoryManager.GoToNextEntity());
            }
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            EntityViewModel.SelectFilterCtg(_shownEntity);
            // Setting Text raises TextChanged only when the text actually changes. The next line
            // shows the whole master list either way.
            filterSearchBox.Text = "";
            filterResults.ItemsSource = EntityViewModel.SecondarySearchMaster;
        }

        private void ChangeRegion_Click(object sender, RoutedEventArgs e)
        {
            // The timer is stopped before the data is reset and the page is left.
            StopUpdateCheckTimer();
            this.ResetDataSoft();
            ((MainWindow)Window.GetWindow(this)).ChangeRegion();
        }

        private async void Reset_Click(object sender, RoutedEventArgs e)
        {
            await ResetAndReturnToLogin();
        }
        #endregion

        #region Private Methods
        private async Task ResetAndReturnToLogin()
        {
            // The window is taken before the awaited reset and used after it to return to login.
            var window = (MainWindow)Window.GetWindow(this);
            await this.ResetApplication();
            window.ReturnToLogin();
        }

        private void ShowNotice(ActionToPerform action)
        {
            // Actions other than Verify and Download, and null, leave the current notice text as
            // it was.
            if (action != null && action.ActionDetail == ActionType.Verify)
            {
                noticeBlock.Text = "Please verify your email address: follow the link in the email sent to you.";
            }
            else if (action != null && action.ActionDetail == ActionType.Download)
            {
                noticeBlock.Text = "An update of your data is available. Reset and log in again to download it.";
            }
        }

        private async Task Search(ListBox results, string keyword, List<EntityViewModel> master, ObservableCollection<EntityViewModel> found)
        {
            await _searchLock.WaitAsync();
            try
            {
                await EntityViewModel.SearchAsync(keyword, master, found);
                // ToList gives the ListBox a snapshot, so a later search filling the same
                // collection does not change these shown results.
                results.ItemsSource = found.ToList();
            }
            finally
            {
                _searchLock.Release();
            }
        }

        private void RefreshInteractions()
        {
            InteractionViewModel.UpdateInteractions();
            // ItemsSource is set again because UpdateInteractions creates a new collection each
            // time.
            interactions.ItemsSource = InteractionViewModel.Interactions;
        }

        private void ShowInfo(EntityViewModel entity)
        {
            _shownEntity = entity;
            // Every field is assigned on each call, with an empty text or null where the entity
            // has no value, so nothing from the previously shown entity remains.
            titleBlock.Text = entity.Title;
            companyBlock.Text = entity.CompanyName;
            genericsBlock.Text = string.Join(", ", entity.BrandGenerics.Select(x => x.Title));
            var synonym = entity.SynonymEntity;
            synonymBlock.Text = synonym != null ? "See also: " + synonym.Title : "";

            entity.SetAlternsImage();
            // The image is loaded only when the path is set and the file exists. Otherwise it is
            // cleared.
            alternsImage.Source = entity.InfoAlternsImageUrl != null && File.Exists(entity.InfoAlternsImageUrl) ? new BitmapImage(new Uri(entity.InfoAlternsImageUrl)) : null;
            var adBrand = entity.GetAdBrand();
            adBrandBlock.Text = adBrand != null ? adBrand.Title + " (" + adBrand.CompanyName + ")" : "";

            var isBrand = entity.Type == EntityType.Brand;
            // Prices and dosage strengths are looked up only for brands, by brand and company id.
            prices.ItemsSource = isBrand ? Item.GetPrices(entity.Id, entity.CompanyId) : null;
            dosages.ItemsSource = isBrand ? Item.GetDosageStrength(entity.Id, entity.CompanyId) : null;

            // IsBrandwise fills ItemCtgId of a content that is not brandwise.
            var isPrescribed = entity.Type == EntityType.Content && !entity.IsBrandwise;
            prescriptionBlock.Text = isPrescribed ? Prescription.GetPrescriptionContent(entity.ItemCtgId) : "";
            prescriptionLabels.ItemsSource = isPrescribed ? Prescription.GetPrescriptionInfo(entity.ItemCtgId) : null;

            // Filtering is offered only for companies, therapeutic categories and contents.
            var isFilter = entity.Type == EntityType.Company || entity.Type == EntityType.TheraCtg || entity.Type == EntityType.Content;
            filterButton.Visibility = isFilter ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion
    }
}
