/*
 * Holds plain data-transfer types for the downloadable JSON payload, with no behaviour of their
 * own. JsonDataModel gathers flat lists of rows whose links to each other are plain int id fields
 * such as BrandId, GenericId and InteractionMasterId, so nothing here checks that a referenced id
 * exists in another list. DataSetModel is separate and forms its own tree of datasets.
 * Non-nullable ints, bools and DateTimes take their defaults when a value is absent, so 0, false
 * or DateTime.MinValue cannot be told apart from a missing value.
 */
using System.Collections.Generic;

namespace CynoTo.WebApiModels.JsonDataModel
{
    public class DataSetModel
    {
        /// <summary>
        /// DataSetId is a plain int, so a node with no id in the payload reads as 0.
        /// </summary>
        public int DataSetId { get; set; }
        public string DataSetName { get; set; }
        /// <summary>
        /// Datasets nest recursively to any depth. DataSubsets may be null on leaves, so walkers
        /// must check before descending.
        /// </summary>
        public List<DataSetModel> DataSubsets { get; set; }
    }
    public class CategorySet
    {
        public int a { get; set; }
        public string b { get; set; }
    }

    public class ItemCategorySet
    {
        public int a { get; set; }
        public int b { get; set; }
        /// <summary>
        /// Unlike a and b, which default to 0 when absent, c and d are nullable and can be missing.
        /// </summary>
        public int? c { get; set; }
        public int? d { get; set; }
        /// <summary>
        /// e is a non-nullable bool, so an absent value reads as false rather than null, unlike c
        /// and d.
        /// </summary>
        public bool e { get; set; }
    }

    public class ItemPriceSet
    {
        public int a { get; set; }
        public int b { get; set; }
        /// <summary>
        /// c, d and e are nullable decimals, so an absent value stays null rather than turning into
        /// 0.
        /// </summary>
        public decimal? c { get; set; }
        public decimal? d { get; set; }
        public decimal? e { get; set; }
        public bool f { get; set; }
        /// <summary>
        /// g stays a non-nullable int, so unlike c, d and e an absent value reads as 0.
        /// </summary>
        public int g { get; set; }
    }
    public class ItemSet
    {
        /// <summary>
        /// ItemCategoryId, BrandId and CompanyId are plain ints, so a row without them reads as 0
        /// rather than null.
        /// </summary>
        public int ItemId { get; set; }
        public int ItemCategoryId { get; set; }
        public int BrandId { get; set; }
        public int CompanyId { get; set; }
        public string BrandExtension { get; set; }
        public string DosageForm { get; set; }
        public string DosageFormExtension { get; set; }
        public string PackSize { get; set; }
        public string RegistrationNumber { get; set; }
        public string Strength { get; set; }
    }

    public class AdBrandSet
    {
        public int ContentId { get; set; }
        public string FileName { get; set; }
        public int CompanyId { get; set; }
        public int BrandId { get; set; }
        /// <summary>
        /// Joins by DataSubsetId, BrandId and CompanyId are left to the consumer; this type holds
        /// no references, only the id numbers.
        /// </summary>
        public int DataSubsetId { get; set; }
    }

    public class PrescriptionSet
    {
        public int PrescriptionId { get; set; }
        public int ItemCategoryId { get; set; }
        public int PrescriptionTypeId { get; set; }
        public string PrescriptionText { get; set; }
    }

    public class BrandGenericSet
    {
        public int BrandGenericId { get; set; }
        public int BrandId { get; set; }
        public int GenericId { get; set; }
        public int DataSubsetId { get; set; }
    }

    public class PrescriptionTypeModel
    {
        public int PrescriptionTypeId { get; set; }
        public string TypeName { get; set; }
        public int TypeSequence { get; set; }
        public int TypeColour { get; set; }
    }

    /// <summary>
    /// This flat row type differs from DataSetModel.DataSubsets, which holds nested DataSetModel
    /// nodes, not DataSubsetModel rows.
    /// </summary>
    public class DataSubsetModel
    {
        public int DataSubsetId { get; set; }
        public int DataSetId { get; set; }
        public string DataSubsetName { get; set; }
        public string DataSubsetCurrency { get; set; }
        /// <summary>
        /// Every date here is a non-nullable DateTime, so a date absent from the payload becomes
        /// DateTime.MinValue.
        /// </summary>
        public System.DateTime DateLastUpdated { get; set; }
        public System.DateTime DatePublished { get; set; }
        public string Remarks { get; set; }
        public bool IsDisabled { get; set; }
        /// <summary>
        /// The underscored names are matched by property name when serialized, so renaming them
        /// changes the payload shape.
        /// </summary>
        public System.DateTime Date_Created { get; set; }
        public System.DateTime Date_Modified { get; set; }
    }

    public class InteractionMasterSet
    {
        public int InteractionMasterId { get; set; }
        public string AdditionalInfo { get; set; }
        public string Severity { get; set; }
        public string Effect { get; set; }
        public string Mechanism { get; set; }
        public string Management { get; set; }
        public string BookReference { get; set; }
    }

    public class InteractionDetailSet
    {
        public int InteractionDetailId { get; set; }
        public int GenericId { get; set; }
        public int InteractionMasterId { get; set; }
        /// <summary>
        /// A bool that reads as false when absent from the payload.
        /// </summary>
        public bool InteractionGroup { get; set; }
    }

    /// <summary>
    /// The downloadable data payload. Any list left out of the JSON deserializes as null, not
    /// empty, so consumers should guard each collection.
    /// </summary>
    public class JsonDataModel
    {

        /// <summary>
        /// Each list is independent, so an ItemSet row and its ItemPriceSet or PrescriptionSet rows
        /// are linked only by matching id values.
        /// </summary>
        public List<ItemSet> Items { get; set; }
        public List<AdBrandSet> AdBrands { get; set; }
        public List<CategorySet> Categories { get; set; }
        public List<ItemPriceSet> ItemPrices { get; set; }
        public List<PrescriptionSet> Prescriptions { get; set; }
        public List<BrandGenericSet> BrandGenerics { get; set; }
        public List<ItemCategorySet> ItemCategories { get; set; }
        public List<PrescriptionTypeModel> PrescriptionTypes { get; set; }
        public List<DataSubsetModel> DataSubsets { get; set; }
        /**
         * Interactions
         */
        public List<InteractionMasterSet> InteractionMasters { get; set; }
        /// <summary>
        /// Detail rows point at InteractionMasters through InteractionMasterId, so both lists are
        /// needed to read an interaction.
        /// </summary>
        public List<InteractionDetailSet> InteractionDetails { get; set; }
        /*End Interactions*/
        /*Announcements*/
        public string StartupMessage { get; set; }
        /// <summary>
        /// Announcement strings are null when the payload leaves them out.
        /// </summary>
        public string FreeDataMessage { get; set; }
        /*End Announcements*/
        public int UpdateCheckInterval { get; set; }
        /*Interaction Disclaimer message*/
        public string InteractionAdditionalInfo { get; set; }
        /*End Interaction Disclaimer message*/

        public int MinAppVersion { get; set; }
    }
}
