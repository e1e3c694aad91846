/// <summary>
/// EntityViewModel: an entity involved in interaction, can be a brand, a generic, a substance, a therapeutic category or a drug category
/// </summary>

using CynoTo.Desktop.BLL;
using CynoTo.Desktop.DataAccess;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace CynoTo.Desktop.ViewModels
{
    /// <summary>
    /// Represents one drug-related entity (a brand, generic, substance, category or company) for
    /// data-bound views, and holds the static master lists those entities are kept in.
    /// LoadDataAsync must run first: it decrypts category names, sorts each record into the static
    /// lists by its Id range, and sets IsDataLoaded. Search and SelectFilterCtg then filter those
    /// lists into the primary and secondary result collections, SelectInteractor builds
    /// SelectedInteractors, and SaveState and RestoreStateAsync persist that selection. Several
    /// instance properties fetch data from the data layer each time they are read, and they read
    /// the static Generics, Brands, InfoSearchEntities and Interactors lists, so they need the
    /// loaded data.
    /// </summary>
    public class EntityViewModel : INotifyPropertyChanged
    {
        // Backing fields for public properties
        private string _title;
        /// <summary>
        /// Filled either through CompanyName or, for brands, by SetBrandCompanyName splitting the
        /// stored title.
        /// </summary>
        private string _companyName;
        private int _interactionCount = 0;
        /// <summary>
        /// Cache for BrandGenericIds; it is refilled whenever it is null or empty.
        /// </summary>
        private List<int> _brandGenericIds;
        /// <summary>
        /// Cache for BrandGenerics; its getter overwrites it with an empty list when the entity is
        /// outside the brand Id range or has no generic ids.
        /// </summary>
        private List<EntityViewModel> _brandGenerics;
        private bool _isBrandwise;


        // Public properties
        public int Id { get; set; }                     // Can be brandID, genericId, or a substanceId
        /// <summary>
        /// Set by LoadDataAsync from the Id range, and decides which of the lookups below do any
        /// work.
        /// </summary>
        public EntityType Type { get; set; }
        /// <summary>
        /// The setter raises PropertyChanged so bound views refresh; SetBrandCompanyName writes the
        /// backing field directly and raises nothing.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }            // Name of the brand, generic, or therapy category

        public string CompanyName
        {
            get { return _companyName; }
            set
            {
                _companyName = value;
                OnPropertyChanged("CompanyName");
            }
        }     // Name of the company (only for brands)
        public int CompanyId { get; set; }              // Parent CompanyId (only for brands)
        public int ContentId { get; set; }              // Parent ContentId (only for brands)
        public int DrugCtgId { get; set; }              // Parent DrugCategoryId (only for brands)
        public int TheraCtgId { get; set; }             // Parent TheraCategoryId (only for brands)
        /// <summary>
        /// Item category id; the IsBrandwise getter also overwrites it for non-brandwise content.
        /// </summary>
        public int ItemCtgId { get; set; }
        public int InteractionCount                     // Number of interactions
        {
            get { return _interactionCount; }
            set
            {
                _interactionCount = value;
                OnPropertyChanged("InteractionCount");
            }
        }

        /// <summary>
        /// Copied from the category's GenericCount at load; zero keeps a brand out of Interactors,
        /// and -1 marks a non-brand entity as an interactor (see IsInteractor).
        /// </summary>
        public int BrandGenericCount { get; set; } // Number of brandGenerics

        public List<int> BrandGenericIds      // Brand-Generic Assosciation
        {
            get
            {
                // Only brands load their generic ids; for other types the getter returns whatever
                // was last set, which may be null.
                if(Type == EntityType.Brand)
                {
                    // An empty cached list counts as not loaded, so a brand with no generics
                    // queries the data layer again on each get; a null result leaves an empty
                    // list.
                    if(_brandGenericIds == null || _brandGenericIds.Count < 1)
                    {
                        _brandGenericIds = new List<int>();
                        var genericIds = BrandGeneric.GetGenericsSync(this.Id);
                        _brandGenericIds = (genericIds == null) ? _brandGenericIds : genericIds;
                    }
                }

                return _brandGenericIds;
            }
            set { _brandGenericIds = value; }
        }
        
        public List<EntityViewModel> BrandGenerics      // Brand-Generic Assosciation
        {
            get
            {
                // 1000000 is the upper bound of the brand Id range used in LoadDataAsync, so only
                // brands with at least one generic id get entries.
                if (Id < 1000000 && BrandGenericIds != null && BrandGenericIds.Count > 0)
                {
                    if (_brandGenerics == null || _brandGenerics.Count == 0)
                    {
                        _brandGenerics = new List<EntityViewModel>();
                        // Keeps the master Generics whose Id appears in BrandGenericIds, in
                        // master-list order; this needs LoadDataAsync to have filled Generics.
                        var generics = (from a in Generics where (BrandGenericIds.Contains(a.Id)) select a).Distinct().ToList();
                        if (generics != null)
                        {
                            _brandGenerics = generics;
                        }
                    }
                }
                else
                {
                    // A list assigned through the setter is discarded here for non-brands and for
                    // brands without generic ids.
                    _brandGenerics = new List<EntityViewModel>();
                }
                return _brandGenerics;
            }
            set
            {
                _brandGenerics = value;
                OnPropertyChanged("BrandGenerics");
            }
        }
        
        public bool IsBrandwise
        {
            get
            {
                // Only Content entities have a brandwise flag; every other type reports false
                // without a lookup.
                if (Type == EntityType.Content)
                {
                    var cat = ItemCategory.GetItemCategory(this.Id);
                    // As a side effect, a non-brandwise content whose item category matches its
                    // own Id copies that category's therapeutic, drug and item category ids onto
                    // this entity; a null drug category becomes 0.
                    if (cat.ContentId == this.Id && cat.ContentId != null && !cat.IsBrandwise)
                    {
                        TheraCtgId = cat.TherapeuticId;
                        DrugCtgId = (int)(cat.DrugCategoryId != null ? cat.DrugCategoryId : 0);
                        ItemCtgId = cat.ItemCategoryId;
                    }
                    return cat.IsBrandwise;
                }
                return false;
            }
        }

        public string FilterHeaderText { get; set; }

        public string InfoAlternsImageUrl { get; private set; }
        public string InfoImageUrl { get; private set; }
        public int AdBrandId { get; private set; }
        public int AdCompanyId { get; private set; }

        public void SetAlternsImage()
        {
            // Ads are looked up only for brands, item categories, contents and therapeutic
            // categories; the second argument tells GetAd whether Id is a brand id.
            if (this.Type == EntityType.Brand || this.Type == EntityType.ItemCtg || this.Type == EntityType.Content || this.Type == EntityType.TheraCtg)
            {
                var img = AdBrand.GetAd(Id, this.Type == EntityType.Brand);
                // Ad files whose names start with "bottom" are not used for this image.
                if (img != null && !img.FileName.StartsWith("bottom"))
                {
                    // The path is the Images subfolder of the application folder plus the ad's
                    // file name; AdBrandId and AdCompanyId change only when an image is found, so
                    // otherwise they keep earlier values.
                    this.InfoAlternsImageUrl =  Path.Combine(AppProfileManager.AppFolderPath + "\\Images\\", img.FileName);
                    this.AdBrandId = img.BrandId;
                    this.AdCompanyId = img.CompanyId;
                }
                else
                {
                    this.InfoAlternsImageUrl = null;
                }

            }
            else
            {
                this.InfoAlternsImageUrl = null;
            }

        }

        public EntityViewModel GetAdBrand()
        {
            // Matches on both brand and company ids, using the values last set by SetAlternsImage;
            // returns null when no brand in Brands matches.
            return Brands.FirstOrDefault(x => x.Id == this.AdBrandId && x.CompanyId == this.AdCompanyId);
        }

        public EntityViewModel SynonymEntity
        {
            get
            {
                EntityViewModel returnResult = null;
                // A synonym id of 0 means no synonym, and the result stays null.
                int synonymId = BrandGeneric.GetSynonymCategory(this.Id);
                if (synonymId != 0)
                {
                    try
                    {
                        // Miscellaneous entities are looked up among Interactors and all other
                        // types among InfoSearchEntities; any exception from the lookup is
                        // swallowed and null is returned.
                        returnResult = (Type != EntityType.Miscellaneous) ? InfoSearchEntities.FirstOrDefault(x => x.Id == synonymId) : Interactors.FirstOrDefault(x => x.Id == synonymId);
                    }
                    catch (Exception) { }

                }
                return returnResult;
            }
        }

        // Static lists to hold masters data
        public static bool IsDataLoaded { get; set; }
        public static List<EntityViewModel> Brands { get; private set; }     // Master Brands List

        /// <summary>
        /// Filled with both Content and ItemCtg entities that are not marked as interactors.
        /// </summary>
        public static List<EntityViewModel> Contents { get; private set; }


        /// <summary>
        /// Holds Generic entities and also the Miscellaneous-typed substance entities.
        /// </summary>
        public static List<EntityViewModel> Generics { get; private set; }     // Master Generics List

        /// <summary>
        /// Holds only entities of type Misc.
        /// </summary>
        public static List<EntityViewModel> Miscellaneous { get; private set; }

        public static List<EntityViewModel> TheraCtgs { get; private set; }

        public static List<EntityViewModel> DrugCtgs { get; private set; }

        public static List<EntityViewModel> Companies { get; private set; }  // Master Company List

        /// <summary>
        /// Entities that can be searched for information: all brands, plus the therapeutic
        /// categories, contents, item categories and companies that are not interactors.
        /// </summary>
        public static List<EntityViewModel> InfoSearchEntities { get; private set; }

        /// <summary>
        /// Also receives any non-brand entity whose BrandGenericCount is -1, but brands only when
        /// their generic count is non-zero.
        /// </summary>
        public static List<EntityViewModel> Interactors { get; private set; }  // Master List of All Interactors (Brand, Generic, & Miscelleneous)


        /// <summary>
        /// Assigned by callers; together with PrimaryFilteredEntities it serves as Search input and
        /// output.
        /// </summary>
        public static List<EntityViewModel> PrimarySearchMaster { get; set; }

        public static ObservableCollection<EntityViewModel> PrimaryFilteredEntities { get; set; }

        /// <summary>
        /// Set by SelectFilterCtg to the brands under a selected company, therapeutic category or
        /// content.
        /// </summary>
        public static List<EntityViewModel> SecondarySearchMaster { get; set; }

        public static ObservableCollection<EntityViewModel> SecondaryFilteredEntities { get; set; }

        /// <summary>
        /// Kept unique by Id in SelectInteractor, persisted by SaveState and refilled by
        /// RestoreStateAsync.
        /// </summary>
        public static ObservableCollection<EntityViewModel> SelectedInteractors { get; set; }

        public static Task SearchAsync(string keyword, List<EntityViewModel> masterList, ObservableCollection<EntityViewModel> resultList)
        {
            // Runs Search on a task started by Task.Factory.StartNew, so resultList is cleared and
            // filled from that task rather than from the caller's thread.
            return Task.Factory.StartNew(() =>
                {
                    Search(keyword, masterList, resultList);
                });
        }
        /// <summary>
        /// Filter entities in search masterList for entities tht have keywords in them, and put in resultList 
        /// </summary>
        /// <param name="keyword"></param>
        /// <param name="masterList"></param>
        /// <param name="resultList"></param>
        public static void Search(string keyword, List<EntityViewModel> masterList, ObservableCollection<EntityViewModel> resultList)
        {
            // The result list is always cleared first, so a null or empty keyword leaves it empty.
            resultList.Clear();
            if (keyword != null && keyword != "")
            {
                // Keyword and titles are both lowercased and stripped of non-alphanumerics, so
                // "Para-Cet" and "paracet" match the same titles.
                keyword = RemoveSymbols(keyword.ToLower());
                foreach (var viewModel in masterList)
                {
                    string tempKeyword = RemoveSymbols(viewModel.Title.ToLower());
                    // Prefix matches are added first, in master-list order.
                    if (tempKeyword.StartsWith(keyword))
                    {
                        resultList.Add(viewModel);
                    }
                }

                // With fewer than 50 prefix matches, titles that contain the keyword anywhere are
                // appended after them, skipping entries already added; for example, keyword "cet"
                // first adds "cetrizine" and then "paracetamol".
                if (resultList.Count < 50)
                {
                    foreach (var viewModel in masterList)
                    {
                        string tempKeyword = RemoveSymbols(viewModel.Title.ToLower());
                        if (tempKeyword.Contains(keyword) && !resultList.Contains(viewModel))
                        {
                            resultList.Add(viewModel);
                        }
                    }
                }
            }
        }

        public static void SelectFilterCtg(EntityViewModel selectedEntity)
        {
            // Each handled type narrows SecondarySearchMaster to the brands whose matching parent
            // id equals the selected entity's Id.
            switch (selectedEntity.Type)
            {
                case EntityType.Company:
                    SecondarySearchMaster = Brands.Where(x => x.CompanyId == selectedEntity.Id).ToList();
                    break;
                case EntityType.TheraCtg:
                    SecondarySearchMaster = Brands.Where(x => x.TheraCtgId == selectedEntity.Id).ToList();
                    break;
                case EntityType.Content:
                    SecondarySearchMaster = Brands.Where(x => x.ContentId == selectedEntity.Id).ToList();
                    break;
                case EntityType.ItemCtg:
                // Item categories, drug categories and any other type return without touching
                // SecondarySearchMaster.
                case EntityType.DrugCtg:
                default:
                    return;
            }
        }

        public static void SelectInteractor(EntityViewModel selectedInteractor)
        {
            // Selection is unique by Id; selecting an entity whose Id is already present does
            // nothing.
            if (!SelectedInteractors.Any(x => x.Id == selectedInteractor.Id))
            {
                SelectedInteractors.Add(selectedInteractor);
            }
        }

        internal static async Task LoadDataAsync()
        {
            // Category data is awaited before any list is built; drug categories come from a
            // second call after it.
            List<CategoryInfo> categories = await Category.LoadDataAsync();
            List<Category> drugCategories = Category.GetDrugCategories();
            // Category names are stored encrypted and are decrypted with this manager as each
            // entity is built.
            CryptographyManager manager = new CryptographyManager("<decryption-key>");

            // All lists are recreated, so a repeat load discards earlier contents and the current
            // selection.
            Brands = new List<EntityViewModel>();
            Contents = new List<EntityViewModel>();
            Generics = new List<EntityViewModel>();
            Miscellaneous = new List<EntityViewModel>();
            DrugCtgs = new List<EntityViewModel>();
            TheraCtgs = new List<EntityViewModel>();
            Companies = new List<EntityViewModel>();
            InfoSearchEntities = new List<EntityViewModel>();
            Interactors = new List<EntityViewModel>();
            SelectedInteractors = new ObservableCollection<EntityViewModel>();
            PrimaryFilteredEntities = new ObservableCollection<EntityViewModel>();
            SecondaryFilteredEntities = new ObservableCollection<EntityViewModel>();

            foreach (var category in categories)
            {
                EntityViewModel viewModel = new EntityViewModel
                {
                    Id = category.CategoryId,
                    Title = manager.Decrypt(category.CategoryName),
                    CompanyId = category.CompanyId,
                    ItemCtgId = category.ItemCategoryId,
                    DrugCtgId = category.DrugCategoryId,
                    ContentId = category.ContentId,
                    TheraCtgId = category.TherapeuticId,
                    BrandGenericCount = category.GenericCount
                };
                

                // The Id range picks the type and target lists: below 1000000 brand, then
                // therapeutic category, drug category, generic, substance, misc, content, item
                // category and company, each range ending at the next bound; Ids of 7000000 or
                // more are skipped.
                if (viewModel.Id < 1000000) // Brand Categories (Brands)
                {
                    viewModel.Type = EntityType.Brand;
                    // Splits the decrypted "name||company" title; a brand title without exactly
                    // one separator throws and ends the whole load.
                    viewModel.SetBrandCompanyName();

                    Brands.Add(viewModel);  //Adding to Master Brands List

                    InfoSearchEntities.Add(viewModel);
                    // Brands with a generic count of zero stay searchable but are not offered as
                    // interactors.
                    if (viewModel.BrandGenericCount != 0)
                    {
                        Interactors.Add(viewModel); //Adding to Master Interactors List
                    }
                }
                else if (viewModel.Id < 2000000) //Substances Categories (THERA)
                {
                    viewModel.Type = EntityType.TheraCtg;

                    // IsInteractor both tests the entity and, when true, adds it to Interactors in
                    // place of its category list.
                    if (!IsInteractor(viewModel))
                    {
                        TheraCtgs.Add(viewModel);
                        InfoSearchEntities.Add(viewModel);
                    }
                }
                else if (viewModel.Id < 3000000) //DRUG_CATEGORIES Categories (THERA)
                {
                    viewModel.Type = EntityType.DrugCtg;

                    if (!IsInteractor(viewModel))
                    {
                        DrugCtgs.Add(viewModel);
                    }
                }
                else if (viewModel.Id < 3500000) //Generic Categories (GENERIC)
                {
                    viewModel.Type = EntityType.Generic;
                    Generics.Add(viewModel);    //Adding to Master Generics List
                    Interactors.Add(viewModel); //Adding to Master Interactors List
                }
                else if (viewModel.Id < 4000000) // Substance Categories (SUBSTANCE))
                {
                    // Substance records get the Miscellaneous type but still go into Generics, so
                    // BrandGenerics can match them.
                    viewModel.Type = EntityType.Miscellaneous;
                    Generics.Add(viewModel);    //Adding to Master Generics List
                    Interactors.Add(viewModel); //Adding to Master Interactors List
                }
                else if (viewModel.Id < 5000000) // Miscellaneous Categories (MISC)
                {
                    viewModel.Type = EntityType.Misc;
                    Miscellaneous.Add(viewModel);    //Adding to Miscellaneous List
                    Interactors.Add(viewModel); //Adding to Master Interactors List
                }
                else if (viewModel.Id < 5500000) // Item Categories
                {
                    viewModel.Type = EntityType.Content;
                    
                    if (!IsInteractor(viewModel))
                    {
                        Contents.Add(viewModel);
                        InfoSearchEntities.Add(viewModel);
                    }
                }
                else if (viewModel.Id < 6000000) // Item Categories(NONBRANDABLE)
                {
                    viewModel.Type = EntityType.ItemCtg;

                    if (!IsInteractor(viewModel))
                    {
                        Contents.Add(viewModel);
                        InfoSearchEntities.Add(viewModel);
                    }
                }
                else if (viewModel.Id < 7000000) // Company Categories (COMPANY)
                {
                    viewModel.Type = EntityType.Company;
                    
                    if (!IsInteractor(viewModel))
                    {
                        Companies.Add(viewModel);
                        InfoSearchEntities.Add(viewModel);
                    }
                }
            }

            foreach (var category in drugCategories)
            {
                // Drug categories from the second source are appended with only Id, type and title
                // set.
                var viewModel = new EntityViewModel { Id = category.CategoryId, Type = EntityType.DrugCtg, Title = manager.Decrypt(category.CategoryName) };
                DrugCtgs.Add(viewModel);
            }

            // Set only after every list is filled; an exception earlier in the load leaves it
            // unchanged.
            IsDataLoaded = true;
        }

        private static bool IsInteractor(EntityViewModel entity)
        {
            // A BrandGenericCount of -1 marks an entity that acts as an interactor.
            if (entity.BrandGenericCount == -1)
            {
                Interactors.Add(entity);
                return true;
            }
            return false;
        }

        private static string RemoveSymbols(string keyword)
        {
            var sb = new StringBuilder(keyword);

            for (int i = 0; i < sb.Length; i++)
            {
                var c = sb[i];

                if (!char.IsLetterOrDigit(c))
                {
                    sb.Remove(i, 1);

                    // After a character is removed the scan restarts from index 0, because the
                    // loop increment turns -1 into 0; so "a-b" becomes "ab".
                    i = -1;
                }
            }

            return sb.ToString();
        }

        public static async Task<FuncResult> RestoreStateAsync()
        {
            var result = new FuncResult();
            try
            {
                var restoreList = await State.GetStateAsync();
                // Only rows with Parent 0 are restored; the generic rows that SaveState writes
                // under a parent are skipped, since BrandGenerics rebuilds them.
                var defaultInteractors = restoreList.Where(s => s.Parent == 0);
                foreach (var item in defaultInteractors)
                {
                    // First throws when a saved Id is no longer in Interactors; the catch then
                    // reports failure, and entities added before that point stay in
                    // SelectedInteractors.
                    var entity = Interactors.First(d => d.Id == item.DrugID);
                    EntityViewModel.SelectedInteractors.Add(entity);
                }
                result.Success();
            }
            catch (Exception)
            {
                result.Failure("Restore State Failed!");
            }

            return result;
        }

        public static FuncResult SaveState()
        {
            // After Reset, SelectedInteractors is null and the method reports success without
            // writing anything.
            if (SelectedInteractors != null)
            {
                var statesList = new List<State>();

                foreach (var interactor in SelectedInteractors)
                {
                    // Each selected interactor is saved with Parent 0, followed by one row per
                    // brand generic whose Parent is the interactor's Id.
                    statesList.Add(new State { DrugID = interactor.Id, IsMarked = false, Parent = 0 });
                    if (interactor.BrandGenerics != null && interactor.BrandGenerics.Count > 0)
                    {
                        var genericStates = interactor.BrandGenerics.Select(d => new State { DrugID = d.Id, IsMarked = false, Parent = interactor.Id }).ToList();
                        statesList = statesList.Concat(genericStates).ToList();
                    }
                }

                return State.Insert(statesList);
            }
            var result = new FuncResult();
            result.Success();
            return result;
        }

        /// <summary>
        /// Method to clear all lists, to allow reload of the data
        /// </summary>
        public static void Reset()
        {
            // Miscellaneous, SecondaryFilteredEntities and both search masters are not cleared
            // here; the next LoadDataAsync replaces all the lists it builds.
            TheraCtgs = null;
            DrugCtgs = null;
            Companies = null;
            Brands = null;
            Generics = null;
            Contents = null;
            InfoSearchEntities = null;
            PrimaryFilteredEntities = null;
            Interactors = null;
            SelectedInteractors = null;
            IsDataLoaded = false;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The event is raised only when at least one handler is attached.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// It is assumed that the EntityViewModel.Title.split("||").Count() == 2
        /// </summary>
        private void SetBrandCompanyName()
        {
            // Only brands carry a company name in their title; other types and empty titles are
            // left unchanged.
            if (this.Type == EntityType.Brand && !String.IsNullOrEmpty(_title))
            {
                string[] titleSplit = _title.Split(new string[] { "||" }, StringSplitOptions.None);

                if (titleSplit.Length == 2)
                {
                    // Writes the backing fields directly, so no PropertyChanged is raised; for
                    // example, "Brand||Company" sets Title to "Brand" and CompanyName to
                    // "Company".
                    this._title = titleSplit[0];
                    this._companyName = titleSplit[1];
                }
                else
                    throw new Exception("The brand title is not of a valid fromat");
            }
        }
    }
}
