using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace CynoTo.Desktop.DataAccess
{
    /// <summary>
    /// Item rows keyed by server ids. The indexes back the category and brand/company lookups
    /// below.
    /// </summary>
    [Table("Item")]
    public class Item
    {

        const string _tableName = "Item";

        public static string TableName { get { return _tableName; } }

        [Indexed]
        public int ItemId { get; set; }

        [Indexed]
        public int ItemCategoryId { get; set; }

        [Indexed]
        public int BrandId { get; set; }

        [Indexed]
        public int CompanyId { get; set; }

        public string BrandExtension { get; set; }

        public string DosageForm { get; set; }

        public string DosageFormExtension { get; set; }

        public string PackSize { get; set; }

        public string RegistrationNumber { get; set; }

        public string Strength { get; set; }

        /// <summary>
        /// Inserts all items through one connection. The using block disposes that connection even
        /// after the explicit Close.
        /// </summary>
        public static int InsertAll(List<Item> items)
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    int result = 0;
                    result = dbConnection.InsertAll(items);
                    dbConnection.Close();

                    return result;
                }
                catch (SQLiteException exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }
                catch (Exception exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }
            }
        }

        /// <summary>
        /// Get Dosages and Strengths for a particular ItemCatId
        /// </summary>
        /// <returns>List of DosageStrengthModel.</returns>
        /// <param name="itemCatId">Unique [server] ID of ItemCategory to compare.</param>
        public static List<DosageStrengthModel> GetDosageStrength(int itemCatId)
        {
            using (var dbConnection = Database.DBConnection)
            {
                List<DosageStrengthModel> result = new List<DosageStrengthModel>();
                try
                {
                    // itemCatId is formatted into the SQL as an int, so the text can only ever be
                    // a number.
                    string queryString = string.Format("SELECT DosageForm, Strength FROM {0} WHERE {0}.ItemCategoryId = {1};",
                                                       TableName, itemCatId);

                    List<DosageStrengthModel> queryResult = dbConnection.Query<DosageStrengthModel>(queryString);
                    if (queryResult != null)
                    {
                        // Sorted in memory because the SQL has no ORDER BY. The same form may
                        // appear several times, once per strength.
                        result = queryResult.OrderBy(x => x.DosageForm).ToList();
                    }
                }
                catch (SQLiteException exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }
                catch (Exception exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }

                dbConnection.Close();
                return result;
            }
        }

        /// <summary>
        /// Get Dosages and Strengths for a particular Brand and Company
        /// </summary>
        /// <returns>List of DosageStrengthModel.</returns>
        /// <param name="brandId">Unique [server] ID of Brand to compare.</param>
        /// <param name="companyId">Unique [server] ID of Company to compare.</param>
        public static List<DosageStrengthModel> GetDosageStrength(int brandId, int companyId)
        {
            using (var dbConnection = Database.DBConnection)
            {
                List<DosageStrengthModel> result = new List<DosageStrengthModel>();
                try
                {
                    string queryString = string.Format("SELECT DosageForm, Strength FROM {0} WHERE {0}.BrandId = {1} AND {0}.CompanyId = {2};",
                                                       TableName, brandId, companyId);

                    List<DosageStrengthModel> queryResult = dbConnection.Query<DosageStrengthModel>(queryString);
                    if (queryResult != null)
                    {
                        result = queryResult.OrderBy(x => x.DosageForm).ToList();
                    }
                }
                catch (SQLiteException exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }
                catch (Exception exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }

                dbConnection.Close();
                return result;
            }
        }

        /// <summary>
        /// Get all Item [Server] IDs for given Company and (its) Brand
        /// </summary>
        /// <returns>The item ids.</returns>
        /// <param name="brandId">Brand identifier.</param>
        /// <param name="companyId">Company identifier.</param>
        public static List<int> GetItemIds(int brandId, int companyId)
        {
            List<int> itemIds;
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    var result = dbConnection.Table<Item>()
                                             .Where(x => x.BrandId == brandId
                                                   && x.CompanyId == companyId)
                                             .Select(x => x.ItemId);

                    // ToList runs the query. An empty match gives an empty list, never null.
                    itemIds = result != null ? result.ToList() : new List<int>();
                }
                catch (SQLiteException exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }
                catch (Exception exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }

                dbConnection.Close();
            }

            return itemIds;
        }

        /// <summary>
        /// Get Pricing for items
        /// </summary>
        /// <returns>The prices.</returns>
        /// <param name="itemIds">List of Item [Server] IDs.</param>
        public static List<PriceModel> GetPrices(List<int> itemIds)
        {
            var resultList = new List<PriceModel>();
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    // itemIds is joined into IN (...). An empty list produces "IN ()", which
                    // SQLite rejects.
                    string queryString = string.Format("SELECT BrandExtension, DosageForm, DosageFormExtension, " +
                                                       "Strength, PackSize, RetailPrice, DataSubsetCurrency AS Currency " +
                                                       "FROM Price WHERE ItemId in ({0}) AND DataSubsetId = {1} ORDER BY DosageForm;",
                                                       string.Join(",", itemIds),
                                                       Database.DataSubsetId);

                    var queryResult = dbConnection.Query<PriceModel>(queryString);
                    resultList = queryResult != null ? queryResult.ToList() : resultList;
                }
                catch (SQLiteException exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }
                catch (Exception exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }

                dbConnection.Close();
                return resultList;
            }
        }

        /// <summary>
        /// Gets Pricing info with minimum details
        /// </summary>
        /// <returns>The prices.</returns>
        /// <param name="brandId">Unique [Server] id of Brand.</param>
        /// <param name="companyId">Unique [Server] id of Company.</param>
        public static List<PriceModel> GetPrices(int brandId, int companyId)
        {
            var resultList = new List<PriceModel>();
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    // Unlike the id-list overload, this one has no ORDER BY, so row order is
                    // whatever SQLite returns.
                    string queryString = string.Format("SELECT BrandExtension, DosageForm, DosageFormExtension, " +
                                                       "Strength, PackSize, RetailPrice, DataSubsetCurrency AS Currency " +
                                                       "FROM Price WHERE BrandId = {0} AND CompanyId = {1} AND DataSubsetId = {2};",
                                                       brandId, companyId, Database.DataSubsetId);

                    List<PriceModel> queryResult = dbConnection.Query<PriceModel>(queryString);
                    resultList = queryResult != null ? queryResult.ToList() : resultList;
                }
                catch (SQLiteException exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }
                catch (Exception exception)
                {
                    dbConnection.Close();
                    throw; // throw the exception to sync service
                }

                dbConnection.Close();
                return resultList;
            }
        }

    }

    /// <summary>
    /// Projection of the two columns selected from Item. Query maps columns to properties by name.
    /// </summary>
    public class DosageStrengthModel
    {
        public string DosageForm { get; set; }

        public string Strength { get; set; }
    }

    /// <summary>
    /// Property names must match the SELECT column names and aliases in GetPrices.
    /// </summary>
    public class PriceModel
    {
        public string BrandExtension { get; set; }

        public string DosageForm { get; set; }

        public string DosageFormExtension { get; set; }

        public string Strength { get; set; }

        public string PackSize { get; set; }

        public decimal RetailPrice { get; set; }

        public string Currency { get; set; }

    }
}
