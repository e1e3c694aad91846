/*
 * Carries one server update. In Database.UpdateDatabase each list replaces the matching table
 * wholesale, while the message, interval and version fields are copied into the stored AppProfile
 * row.
 */
using System;
using System.Collections.Generic;


namespace CynoTo.Desktop.DataAccess
{
    public class DataUpdateModel
    {
        public List<Item> Items { get; set; }
        public List<Category> Categories { get; set; }
        public List<ItemPrice> ItemPrices { get; set; }

        public List<Prescription> Prescriptions { get; set; }
        public List<BrandGeneric> BrandGenerics { get; set; }
        public List<ItemCategory> ItemCategories { get; set; }
        public List<PrescriptionType> PrescriptionTypes { get; set; }
        public List<AdBrand> AdBrands { get; set; }
        /// <summary>
        /// Reloaded along with the rest; UpdateDatabase then clears the cached
        /// Database.DataSubsetId.
        /// </summary>
        public List<DataSubset> DataSubsets { get; set; }
        public List<InteractionMaster> InteractionMasters { get; set; }
        public List<InteractionDetail> InteractionDetails { get; set; }
        public String InteractionAdditionalInfo { get; set; }
        public String Message { get; set; }
        public string FreeDataMessage { get; set; }
        public int UpdateCheckInterval { get; set; }
        public int MinAppVersion { get; set; }
    }
}
