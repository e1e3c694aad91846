/*
 * Reads and writes the Category table and loads CategoryInfo rows, opening a fresh connection from
 * Database.DBConnection for each call and filtering most queries by the active
 * Database.DataSubsetId. Category ids fall into numeric bands, and each band getter picks its rows
 * by an exclusive id range. The async methods only wrap the sync loaders in a started task.
 * LoadData and GetAllNames both overwrite the shared AllDrugs list, and Reset empties it. Each
 * database method closes its connection on failure and rethrows, so errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CynoTo.Desktop.DataAccess
{
    using SQLite;

    [SQLite.Table("Category")]
    public class Category
    {
        private static string _tableName = "Category";
        /// <summary>
        /// Exposes the same name as the Table attribute, so raw SQL such as the join in
        /// GetDrugCategories names the mapped table.
        /// </summary>
        public static string TableName
        {
            get
            {
                return _tableName;
            }
        }

        /// <summary>
        /// The index is not unique and there is no primary key, so the same CategoryId can be
        /// inserted twice. Lookups such as GetDrugCategoryName then return whichever matching row
        /// comes first.
        /// </summary>
        [SQLite.Indexed]
        public int CategoryId { get; set; }

        public string CategoryName { get; set; }

        /// <summary>
        /// Not stored in the table. It is only populated by code that sets it after loading.
        /// </summary>
        [SQLite.Ignore]
        public string CategoryType { get; set; }

        /// <summary>
        /// Like CategoryType, this is ignored by the mapping and never read from or written to the
        /// database.
        /// </summary>
        [SQLite.Ignore]
        public string GenericName { get; set; }

        public Task<int> Insert()
        {
            // The task is created cold and started by hand, so it runs on the default scheduler.
            // An exception from InsertSync is stored in the task and surfaces when the caller
            // awaits it or reads Result.
            var insertTask = new Task<int>(() =>
            {
                return this.InsertSync();
                
            });
            insertTask.Start();
            return insertTask;
        }

        /// <summary>
        /// A shared cache filled by LoadData and GetAllNames. It is cleared by Reset.
        /// </summary>
        internal static List<CategoryInfo> AllDrugs = null;

        public static Task<List<CategoryInfo>> LoadDataAsync()
        {
            // Runs LoadData off the calling thread. The returned list is the same instance that
            // LoadData stores in AllDrugs.
            var loadDataTask = new Task<List<CategoryInfo>>(() =>
            {
                return LoadData();
            });
            loadDataTask.Start();
            return loadDataTask;
        }

        public static Task<List<CategoryInfo>> GetAllNamesAsync()
        {
            // Runs GetAllNames off the calling thread. Its result also replaces AllDrugs, so
            // whichever of the two tasks finishes last decides what is cached.
            var getAllTask = new Task<List<CategoryInfo>>(() =>
            {
                return GetAllNames();
            });
            getAllTask.Start();
            return getAllTask;
        }

        public int InsertSync()
        {
            using (var dbase = Database.DBConnection)
            {
                try
                {
                    // Returns the count that Insert reports. The using block disposes the
                    // connection on success, where there is no explicit Close.
                    return dbase.Insert(this);
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
            }
        }

        public static void InsertAllSync(List<Category> drugsToInsert)
        {
            try
            {
                using (var dbase = Database.DBConnection)
                {
                    // The whole list goes through a single InsertAll call on one connection. Both
                    // catch blocks simply rethrow, and the using block has already disposed the
                    // connection by then.
                    dbase.InsertAll(drugsToInsert);
                }
            }
            catch (SQLiteException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sync method to load the entire drugs for the speed.
        /// Because it needs to be loaded in db at once.
        /// </summary>

        internal static List<CategoryInfo> LoadData()
        {
            // If the query throws, the exception leaves the method before the cache assignment
            // below, so AllDrugs keeps its previous value.
            List<CategoryInfo> all = new List<CategoryInfo>();
            using (var dbase = Database.DBConnection)
            {
                try
                {
                    // Rows with DataSubsetId -1 belong to every subset, so they are loaded in
                    // addition to the active subset.
                    all = dbase.Query<CategoryInfo>("SELECT * FROM CategoryInfo WHERE DataSubsetId = ? OR DataSubsetId = -1;", Database.DataSubsetId);
                    dbase.Close();
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
            }
            // Replaces the shared cache even when the result is empty.
            Category.AllDrugs = all;
            return Category.AllDrugs;
        }

        public static List<CategoryInfo> GetAllNames()
        {
            // Same pattern as LoadData: a failed query leaves AllDrugs untouched, because the
            // assignment comes only after the using block.
            List<CategoryInfo> all = new List<CategoryInfo>();
            using (var dbase = Database.DBConnection)
            {
                try
                {
                    // Only these three columns are read, so the other CategoryInfo fields keep
                    // their defaults. Shared -1 rows are not included here, yet the result still
                    // replaces the cache that LoadData fills.
                    all = dbase.Query<CategoryInfo>("SELECT CategoryId, CategoryName, GenericCount FROM CategoryInfo WHERE DataSubsetId = ?;", Database.DataSubsetId);
                    dbase.Close();
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
            }
            Category.AllDrugs = all;
            return Category.AllDrugs;
        }

        public static List<Category> GetCompanies()
        {
            // Starts as an empty list, so a band with no rows yields an empty list rather than
            // null.
            var result = new List<Category>();
            using (var dbase = Database.DBConnection)
            {
                try
                {
                    // Category ids are grouped into bands by range, with exclusive bounds.
                    // Companies are 6000000 to 6999999.
                    int lowerBound = 5999999, upperBound = 7000000;
                    // Example: an id of 6000000 passes 6000000 > 5999999 and 6000000 < 7000000 and
                    // is returned. 7000000 fails the upper test and is left out.
                    var comps = dbase.Table<Category>().Where(x => x.CategoryId > lowerBound && x.CategoryId < upperBound).ToList();
                    if (comps != null)
                    {
                        result = comps;
                    }
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
                dbase.Close();
            }
            return result;
        }

        public static List<Category> GetGenericsAndMisc()
        {
            var result = new List<Category>();
            using (var dbase = Database.DBConnection)
            {
                try
                {
                    // Generics and miscellaneous categories are 3000000 to 4999999. Ids from
                    // 5000000 onward are content titles.
                    int lowerBound = 2999999, upperBound = 5000000;
                    // Example: 5000000 fails the upper test, so it is excluded here and returned
                    // by GetContentTitles instead. 3000000 is the lowest id included.
                    var categories = dbase.Table<Category>().Where(x => x.CategoryId > lowerBound && x.CategoryId < upperBound).ToList();
                    if (categories != null && categories.Count > 0)
                    {
                        result = categories;
                    }
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
                dbase.Close();
            }
            return result;
        }

        public static List<Category> GetTherapeuticCategories()
        {
            var result = new List<Category>();
            using (var dbase = Database.DBConnection)
            {
                try
                {
                    // Therapeutic categories are 1000000 to 1999999.
                    int lowerBound = 999999, upperBound = 2000000;
                    // Example: 1000000 is the first id included and 1999999 the last. 2000000 is
                    // excluded.
                    var categories = dbase.Table<Category>().Where(x => x.CategoryId > lowerBound && x.CategoryId < upperBound).ToList();
                    if (categories != null && categories.Count > 0)
                    {
                        result = categories;
                    }
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
                dbase.Close();
            }
            return result;
        }

        public static List<Category> GetContentTitles()
        {
            var result = new List<Category>();
            using (var dbase = Database.DBConnection)
            {
                try
                {
                    // Content titles are 5000000 to 5999999, which sits between the generic band
                    // and the company band.
                    int lowerBound = 4999999, upperBound = 6000000;
                    // Because both bounds are exclusive, the bands do not overlap. For example,
                    // 5999999 is a content title and 6000000 is a company.
                    var categories = dbase.Table<Category>().Where(x => x.CategoryId > lowerBound && x.CategoryId < upperBound).ToList();
                    if (categories != null && categories.Count > 0)
                    {
                        result = categories;
                    }
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
                dbase.Close();
            }
            return result;
        }

        public static string GetDrugCategoryName(int drugCatId)
        {
            string result = string.Empty;
            // This connection is not in a using block. The try and catch paths close it, and the
            // finally block disposes it either way.
            var Connection = Database.DBConnection;
            try
            {
                // Returns an empty string, not null, when the id is not found.
                var drug = Connection.Table<Category>().FirstOrDefault(x => x.CategoryId == drugCatId);
                result = drug != null ? drug.CategoryName : string.Empty;
                Connection.Close();
            }
            catch (SQLiteException)
            {
                Connection.Close();
                throw;
            }
            catch (Exception)
            {
                Connection.Close();
                throw;
            }
            finally
            {
                if (Connection != null)
                {
                    Connection.Dispose();
                }
            }
            return result;
        }

        public static List<CategoryInfo> GetBrands()
        {
            var result = new List<CategoryInfo>();
            using (var dbase = Database.DBConnection)
            {
                try
                {
                    // Brands are the ids below 1000000, under the therapeutic band. The Brand
                    // table rows are mapped into CategoryInfo by column name, so only columns
                    // matching its properties are filled.
                    string command = "SELECT * FROM Brand WHERE CategoryId < 1000000 AND DataSubsetId = ?";
                    result = dbase.Query<CategoryInfo>(command, Database.DataSubsetId);
                }
                catch (SQLiteException)
                {
                    throw;
                }
                catch (Exception)
                {
                    throw;
                }
                dbase.Close();
            }
            return result;
        }

        public static List<int> GetBrandIds(int therapeuticId)
        {
            using (var dbase = Database.DBConnection)
            {
                List<int> result = new List<int>();
                try
                {
                    // DISTINCT stops a brand listed more than once under the same therapeutic
                    // category from appearing twice.
                    string command = @"SELECT DISTINCT BrandId FROM TheraBrands WHERE TherapeuticId = ? AND DataSubsetId = ?";
                    // TheraBrandModel carries just the one selected column, and the projection
                    // below turns it into plain ints. An unknown therapeutic id gives an empty
                    // list.
                    var newDrugs = dbase.Query<TheraBrandModel>(command, therapeuticId, Database.DataSubsetId);
                    result = newDrugs.Select(i => i.BrandId).ToList();
                    dbase.Close();
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
                return result;
            }
        }

        public static List<Category> GetDrugCategories()
        {
            var result = new List<Category>();
            using (var dbase = Database.DBConnection)
            {
                try
                {
                    // Returns only the categories that some CategoryInfo row in the current subset
                    // points to through DrugCategoryId. DISTINCT collapses the repeats from the
                    // join.
                    string command = string.Format("SELECT DISTINCT {0}.* from {0} JOIN {1} ON {1}.DrugCategoryId = {0}.CategoryId AND {1}.DataSubsetId = ?;", TableName, CategoryInfo.TableName);
                    // The DataSubsetId test sits in the join condition. Because this is an inner
                    // join, categories with no matching CategoryInfo row in the subset are
                    // dropped.
                    var categories = dbase.Query<Category>(command, Database.DataSubsetId);
                    // An empty query result leaves the initial empty list in place, so callers
                    // never receive null.
                    if (categories != null && categories.Count > 0)
                    {
                        result = categories;
                    }
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
                dbase.Close();
            }
            return result;
        }

        /// <summary>
        /// Clears the shared list before dropping it. Any caller still holding the old reference
        /// sees it become empty.
        /// </summary>
        internal static void Reset()
        {
            // When nothing is cached, Reset does nothing, so calling it twice in a row is
            // harmless.
            if (AllDrugs != null)
            {
                AllDrugs.Clear();
                AllDrugs = null;
            }
        }
    }

    /// <summary>
    /// Holds only BrandId, so the single-column DISTINCT query in GetBrandIds maps onto it by name.
    /// </summary>
    public class TheraBrandModel
    {
        public int BrandId { get; set; }
    }

    public class DummyModel
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
    }
}
