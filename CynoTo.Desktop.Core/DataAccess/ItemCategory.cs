/*
 * Maps ItemCategory rows to an SQLite table and provides static helpers for bulk insert and
 * lookup. Each helper takes a fresh connection from Database.DBConnection, runs one insert or
 * query, and then releases that connection. InsertAll and GetItemCategory release it in a using
 * block. GetDrugCatIds and GetTherapeuticCatIds dispose it in finally. Every catch block rethrows
 * the original exception unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace CynoTo.Desktop.DataAccess
{
    [Table("ItemCategory")]
    public class ItemCategory
    {
        /// <summary>
        /// GetItemCategory builds its raw SQL from this name, so it must stay equal to the Table
        /// attribute's name.
        /// </summary>
        const string _tableName = "ItemCategory";

        public static string TableName { get { return _tableName; } }

        /// <summary>
        /// This column is only indexed, not a primary key, so the same id may appear in several
        /// rows and each matching row counts in the lookups below.
        /// </summary>
        [Indexed]
        public int ItemCategoryId { get; set; }

        public int? ContentId { get; set; }

        public int TherapeuticId { get; set; }

        public int? DrugCategoryId { get; set; }

        public bool IsBrandwise { get; set; }

        public static int InsertAll(List<ItemCategory> itemCategories)
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    int result = 0;
                    // The returned count is the number of rows the library reports as inserted.
                    result = dbConnection.InsertAll(itemCategories);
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
        /// DrugCategoryId is nullable. A matched row where it is null has no drug category and gives
        /// no id.
        /// </summary>
        public static List<int> GetDrugCatIds(List<int> itemCategoryIds)
        {
            List<int> result = new List<int>();
            var dbConnection = Database.DBConnection;
            try
            {
                // The null check must come before reading .Value. Rows with DrugCategoryId 7, null
                // and 7 give [7, 7], so duplicates are kept.
                result = dbConnection.Table<ItemCategory>().Where(x => itemCategoryIds.Contains(x.ItemCategoryId) && x.DrugCategoryId != null).Select(itemCat => itemCat.DrugCategoryId.Value).ToList();
            }
            catch (SQLiteException exception)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw;
            }
            finally
            {
                // Disposing in finally closes the connection on both the success and the rethrow
                // paths.
                if (dbConnection != null)
                {
                    dbConnection.Dispose();
                }
            }
            return result;
        }

        public static List<int> GetTherapeuticCatIds(List<int> itemCategoryIds)
        {
            // This empty list is replaced by the query result on success. On failure the method
            // throws, so callers never receive it.
            List<int> result = new List<int>();

            var dbConnection = Database.DBConnection;
            try {
                // Returns one TherapeuticId per matched row, so duplicates are kept.
                result = dbConnection.Table<ItemCategory>().Where(x => itemCategoryIds.Contains(x.ItemCategoryId)).Select(itemCat => itemCat.TherapeuticId).ToList();
            }
            catch (SQLiteException exception)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw;
            }
            finally
            {
                if (dbConnection != null)
                {
                    dbConnection.Dispose();
                }
            }

            return result;
        }

        public static List<List<int>> GetAlternatives(List<int> itemCategories)
        {
            List<List<int>> result = new List<List<int>>();

            List<int> drugCategoryIds = new List<int> ();
            List<int> therapeuticCategoryIds = new List<int> ();
            List<int> brandContentIds = new List<int> ();

            return result;
        }

        /// <summary>
        /// Returns an empty ItemCategory, not null, when no row has that ContentId. With several
        /// matches, the first returned wins.
        /// </summary>
        public static ItemCategory GetItemCategory(int contentId)
        {
            ItemCategory result = new ItemCategory();

            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    // contentId is an int, so only digits enter the SQL. For 42 the query is
                    // "SELECT * FROM ItemCategory WHERE ContentId = 42;". Rows whose ContentId is
                    // NULL never match.
                    string queryString = string.Format("SELECT * FROM {0} WHERE ContentId = {1};", TableName, contentId);

                    List<ItemCategory> queryResult = dbConnection.Query<ItemCategory>(queryString);
                    var temp = queryResult.FirstOrDefault();
                    dbConnection.Close();

                    // Falls back to the blank instance created above, whose ids are 0 and whose
                    // ContentId is null.
                    result = temp != null ? temp : result;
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

            return result;
        }
    }
}
