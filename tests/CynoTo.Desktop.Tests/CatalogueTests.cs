/*
 * Runs the catalogue jobs against the free data set. Each test first awaits
 * StartupDriver.DownloadFreeDataSetAsync and then reads the lists, selections and interactions
 * that EntityViewModel and InteractionViewModel keep in static members, so every assertion depends
 * on that call having loaded the set. Some tests also call the data-access classes directly. One
 * test inserts extra CategoryInfo rows and awaits LoadDataAsync again, so the lists are rebuilt
 * from the table with those rows included.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CynoTo.Desktop.DataAccess;
using CynoTo.Desktop.ViewModels;
using Xunit;

namespace CynoTo.Desktop.Tests
{
    /// <summary>
    /// The catalogue jobs over the northern free data set of the stand-in, downloaded through the
    /// program's own path.
    /// </summary>
    public class CatalogueTests
    {
        /// <summary>
        /// Single throws when the id is absent or appears more than once, so each lookup also
        /// asserts that the list holds that id exactly once.
        /// </summary>
        private static EntityViewModel Find(List<EntityViewModel> entities, int id)
        {
            return entities.Single(x => x.Id == id);
        }

        [Fact]
        public async Task LoadTypesEachIdRangeAndKeepsInteractorsOutOfTheInfoLists()
        {
            await StartupDriver.DownloadFreeDataSetAsync();

            // Brand 100001 carries both a title and a company name, which are split out of one
            // stored category name.
            var napa = Find(EntityViewModel.Brands, 100001);
            Assert.Equal(("Napa Extra", "Beximco"), (napa.Title, napa.CompanyName));
            Assert.Equal(EntityType.TheraCtg, Find(EntityViewModel.TheraCtgs, 1000001).Type);
            Assert.Equal("Over the counter", Find(EntityViewModel.DrugCtgs, 2000001).Title);
            Assert.Equal(EntityType.Generic, Find(EntityViewModel.Generics, 3000003).Type);
            // Id 3500001 sits in the Generics list but is typed Miscellaneous, while 4000001 goes
            // to the Miscellaneous list typed Misc, so the list an entity lands in and its type
            // are separate facts.
            Assert.Equal(EntityType.Miscellaneous, Find(EntityViewModel.Generics, 3500001).Type);
            Assert.Equal(EntityType.Misc, Find(EntityViewModel.Miscellaneous, 4000001).Type);
            Assert.Equal(EntityType.Content, Find(EntityViewModel.Contents, 5000002).Type);
            // Contents likewise holds 5500001 typed ItemCtg alongside the Content-typed 5000002.
            Assert.Equal(EntityType.ItemCtg, Find(EntityViewModel.Contents, 5500001).Type);
            Assert.Equal("Square", Find(EntityViewModel.Companies, 6000002).Title);
            // Interactors must hold exactly the brands, generics and miscellaneous ids, and none
            // of the therapeutic, drug category, content or company ids; sorting makes the check
            // independent of load order.
            Assert.Equal(new[] { 100001, 100002, 3000001, 3000002, 3000003, 3500001, 4000001 }, EntityViewModel.Interactors.Select(x => x.Id).OrderBy(x => x));

            // A content or drug category that only interacts is listed among the interactors alone,
            // as its own type.
            var crypto = new CryptographyManager();
            // Both names are encrypted before insert because the loaded lists show titles
            // decrypted, and LoadDataAsync is awaited afterwards so the static lists are rebuilt
            // with these rows.
            CategoryInfo.InsertAllSync(new List<CategoryInfo>
            {
                new CategoryInfo { CategoryId = 5000009, CategoryName = crypto.Encrypt("Vitamin K"), DataSubsetId = 101, GenericCount = -1 },
                new CategoryInfo { CategoryId = 2000009, CategoryName = crypto.Encrypt("Antiplatelets"), DataSubsetId = 101, GenericCount = -1 }
            });
            await EntityViewModel.LoadDataAsync();
            // The title comes back as plain text from the encrypted column.
            Assert.Equal("Vitamin K", Find(EntityViewModel.Interactors, 5000009).Title);
            // Id 2000009 keeps type DrugCtg inside Interactors, yet neither new id may leak into
            // DrugCtgs, InfoSearchEntities or Contents.
            Assert.Equal(EntityType.DrugCtg, Find(EntityViewModel.Interactors, 2000009).Type);
            Assert.DoesNotContain(EntityViewModel.DrugCtgs, x => x.Id == 2000009);
            Assert.DoesNotContain(EntityViewModel.InfoSearchEntities, x => x.Id == 5000009);
            Assert.DoesNotContain(EntityViewModel.Contents, x => x.Id == 5000009);
        }

        [Fact]
        public async Task SearchFilterAndSelect()
        {
            await StartupDriver.DownloadFreeDataSetAsync();
            // The same collection receives both searches, and the second assertion sees only the
            // second search's hits, so SearchAsync must replace the contents rather than append.
            var found = new ObservableCollection<EntityViewModel>();

            // One keyword gives different hits per master list: Interactors yields the generic
            // Warfarin and a brand, InfoSearchEntities yields the content Warfarin Sodium and the
            // same brand.
            await EntityViewModel.SearchAsync("war", EntityViewModel.Interactors, found);
            Assert.Equal(new[] { "Warfarin", "Warfin" }, found.Select(x => x.Title).OrderBy(x => x));
            await EntityViewModel.SearchAsync("war", EntityViewModel.InfoSearchEntities, found);
            Assert.Equal(new[] { "Warfarin Sodium", "Warfin" }, found.Select(x => x.Title).OrderBy(x => x));

            // SelectFilterCtg fills SecondarySearchMaster with the brands tied to a company,
            // therapeutic category or content, and each call replaces the earlier filter, as the
            // single-id results show.
            EntityViewModel.SelectFilterCtg(Find(EntityViewModel.Companies, 6000002));
            Assert.Equal(new[] { 100002 }, EntityViewModel.SecondarySearchMaster.Select(x => x.Id));
            EntityViewModel.SelectFilterCtg(Find(EntityViewModel.TheraCtgs, 1000001));
            Assert.Equal(new[] { 100001 }, EntityViewModel.SecondarySearchMaster.Select(x => x.Id));
            EntityViewModel.SelectFilterCtg(Find(EntityViewModel.Contents, 5000002));
            Assert.Equal(new[] { 100002 }, EntityViewModel.SecondarySearchMaster.Select(x => x.Id));

            // Selecting the same interactor twice still leaves one entry, so a repeat selection
            // adds no duplicate.
            EntityViewModel.SelectInteractor(Find(EntityViewModel.Interactors, 3000003));
            EntityViewModel.SelectInteractor(Find(EntityViewModel.Interactors, 3000003));
            Assert.Single(EntityViewModel.SelectedInteractors);
        }

        [Fact]
        public async Task ABrandAndAGenericGiveTheirInteractionWithTheReferredTexts()
        {
            await StartupDriver.DownloadFreeDataSetAsync();
            EntityViewModel.SelectInteractor(Find(EntityViewModel.Interactors, 100001));
            EntityViewModel.SelectInteractor(Find(EntityViewModel.Interactors, 3000003));

            // UpdateInteractions works from the current selection, so it runs after both
            // SelectInteractor calls; a brand and a generic give exactly one interaction.
            InteractionViewModel.UpdateInteractions();

            var interaction = Assert.Single(InteractionViewModel.Interactions);
            // The brand's own title is reported as the first interactor, and severity, effect,
            // mechanism and management arrive as plain referred texts.
            Assert.Equal(("Napa Extra", "Warfarin"), (interaction.FirstInteractor, interaction.SecondInteractor));
            Assert.Equal("Major", interaction.Severity);
            Assert.Equal("Raises the risk of bleeding.", interaction.Effect);
            Assert.Equal("Paracetamol slows the breakdown of warfarin.", interaction.Mechanism);
            Assert.Equal("Check the INR more often.", interaction.Management);

            InteractionViewModel.Reset();
            Assert.Empty(InteractionViewModel.Interactions);
        }

        [Fact]
        public async Task InformationOfBrandsGenericsAndContents()
        {
            await StartupDriver.DownloadFreeDataSetAsync();
            var decrypt = new CryptographyManager();

            // The order of BrandGenerics is checked as well as membership.
            Assert.Equal(new[] { "Paracetamol", "Caffeine" }, Find(EntityViewModel.Brands, 100001).BrandGenerics.Select(x => x.Title));
            Assert.Equal("Warfin", Find(EntityViewModel.Generics, 3000003).SynonymEntity.Title);
            // Content 5000001 is brandwise while 5000002 is not, and 5000002 maps to item category
            // 2, therapeutic category 1000002 and drug category 2000001.
            Assert.True(Find(EntityViewModel.Contents, 5000001).IsBrandwise);
            var warfarinSodium = Find(EntityViewModel.Contents, 5000002);
            Assert.False(warfarinSodium.IsBrandwise);
            Assert.Equal((2, 1000002, 2000001), (warfarinSodium.ItemCtgId, warfarinSodium.TheraCtgId, warfarinSodium.DrugCtgId));
            // SetAlternsImage is called before InfoAlternsImageUrl is read; the content and its ad
            // brand 100002 both resolve to the same image file.
            warfarinSodium.SetAlternsImage();
            Assert.EndsWith("ad-warfin.png", warfarinSodium.InfoAlternsImageUrl);
            Assert.Equal("Warfin", warfarinSodium.GetAdBrand().Title);
            var warfin = Find(EntityViewModel.Brands, 100002);
            warfin.SetAlternsImage();
            Assert.EndsWith("ad-warfin.png", warfin.InfoAlternsImageUrl);

            // The brand and company pair gives item ids 2 then 3, and the prices and strengths for
            // them come back in that same order, 6.0 then 2.4, and 5 mg then 1 mg.
            Assert.Equal(new[] { 2, 3 }, Item.GetItemIds(100002, 6000002));
            var prices = Item.GetPrices(new List<int> { 2, 3 });
            Assert.Equal(new[] { 6.0m, 2.4m }, prices.Select(x => x.RetailPrice));
            Assert.All(prices, x => Assert.Equal("BDT", x.Currency));
            Assert.Equal(2, Item.GetPrices(100002, 6000002).Count);
            Assert.Equal(new[] { "5 mg", "1 mg" }, Item.GetDosageStrength(100002, 6000002).Select(x => x.Strength));
            // The single-id overload for item 2 also returns two strength rows.
            Assert.Equal(2, Item.GetDosageStrength(2).Count);

            Assert.Equal("Warfarin sodium: the dose follows the INR.", Prescription.GetPrescriptionContent(2));
            Assert.Equal(new[] { "Dosage", "Caution" }, Prescription.GetPrescriptionInfo(2).Select(x => x.TypeName));
            // Item 2 maps to content id 1.
            Assert.Equal(new[] { 1 }, Prescription.GetContentIds(new List<int> { 2 }));

            Assert.Equal(2, ItemCategory.GetItemCategory(5000002).ItemCategoryId);
            Assert.Equal(new[] { 1000001, 1000002 }, ItemCategory.GetTherapeuticCatIds(new List<int> { 1, 2 }));
            // Three item ids give two entries, both 2000001, so repeated drug category ids are
            // kept and the result need not have one entry per input.
            Assert.Equal(new[] { 2000001, 2000001 }, ItemCategory.GetDrugCatIds(new List<int> { 1, 2, 3 }));

            // stored is the encrypted name as held in the table; GetByName finds the row from just
            // its first 30 characters.
            var stored = Category.GetAllNames().Single(x => x.CategoryId == 100001).CategoryName;
            Assert.Equal(100001, CategoryInfo.GetByName(stored.Substring(0, 30)).CategoryId);
            // A name with no match gives an object with CategoryId 0 rather than null.
            Assert.Equal(0, CategoryInfo.GetByName("no such name").CategoryId);
            // This row holds a plain-text name and is found by the prefix St John's.
            CategoryInfo.InsertAllSync(new List<CategoryInfo> { new CategoryInfo { CategoryId = 4000009, CategoryName = "St John's wort", DataSubsetId = 101 } });
            Assert.Equal(4000009, CategoryInfo.GetByName("St John's").CategoryId);
            // The decrypted stored name is split into brand and company, and the second case shows
            // that spaces around the separator are trimmed.
            var brand = new CategoryInfo { CategoryId = 100001, CategoryName = decrypt.Decrypt(stored) };
            Assert.Equal(("Napa Extra", "Beximco"), (brand.ExtractBrandName(), brand.ExtractCompanyName()));
            brand.CategoryName = "Napa Extra || Beximco";
            Assert.Equal(("Napa Extra", "Beximco"), (brand.ExtractBrandName(), brand.ExtractCompanyName()));

            // Five generics and miscellaneous entries are counted: 3000001, 3000002, 3000003,
            // 3500001 and 4000001.
            Assert.Equal(2, Category.GetCompanies().Count);
            Assert.Equal(5, Category.GetGenericsAndMisc().Count);
            Assert.Equal(2, Category.GetTherapeuticCategories().Count);
            Assert.Equal(3, Category.GetContentTitles().Count);
            // GetDrugCategoryName returns the stored encrypted text, so it is decrypted before the
            // compare.
            Assert.Equal("Over the counter", decrypt.Decrypt(Category.GetDrugCategoryName(2000001)));
            Assert.Equal(new[] { 100001 }, Category.GetBrandIds(1000001));
            Assert.Equal(new[] { 100001, 100002 }, Category.GetBrands().Select(x => x.CategoryId).OrderBy(x => x));
            Assert.Equal(new[] { 2000001 }, Category.GetDrugCategories().Select(x => x.CategoryId));
        }

        [Fact]
        public async Task SavedSelectionIsRestoredAfterAReload()
        {
            await StartupDriver.DownloadFreeDataSetAsync();
            EntityViewModel.SelectInteractor(Find(EntityViewModel.Interactors, 100001));
            EntityViewModel.SelectInteractor(Find(EntityViewModel.Interactors, 3000003));

            // SaveState writes one row per selected interactor plus one per generic of a selected
            // brand, with Parent set to that brand's id for the generics and 0 for the top-level
            // selections.
            Assert.True(EntityViewModel.SaveState().IsSuccesful);
            Assert.Equal(new[] { (100001, 0), (3000001, 100001), (3000002, 100001), (3000003, 0) }, State.GetState().Select(x => (x.DrugID, x.Parent)));

            // Reset clears the selection before the lists are reloaded, so RestoreStateAsync has
            // only the saved rows to rebuild it from.
            EntityViewModel.Reset();
            await EntityViewModel.LoadDataAsync();
            Assert.True((await EntityViewModel.RestoreStateAsync()).IsSuccesful);
            // Only rows with Parent 0 come back as selections, in saved order; the brand's child
            // generics are not selected on their own.
            Assert.Equal(new[] { 100001, 3000003 }, EntityViewModel.SelectedInteractors.Select(x => x.Id));
        }

        [Fact]
        public async Task BookmarksKeepTheirDrugs()
        {
            await StartupDriver.DownloadFreeDataSetAsync();
            var drugs = new List<Category> { new Category { CategoryId = 100001 }, new Category { CategoryId = 3000003 } };

            // An empty title is stored as Untitled, and Insert returns the new bookmark id used to
            // find it again.
            var id = new Bookmark("", drugs).Insert();

            var bookmark = Bookmark.GetAll().Single(x => x.BookmarkID == id);
            Assert.Equal("Untitled", bookmark.BookmarkTitle);
            // Sorting keeps the check independent of the order in which marked drugs are stored.
            Assert.Equal(new[] { 100001, 3000003 }, bookmark.GetMarkedDrugs().Select(x => x.CategoryId).OrderBy(x => x));
        }
    }
}
