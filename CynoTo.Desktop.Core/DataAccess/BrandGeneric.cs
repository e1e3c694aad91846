/*
 * Stores links between brand ids and generic ids and answers which generics a brand maps to, or
 * which brand a generic maps to. Each method opens its own connection from Database.DBConnection.
 * The lookups load the whole table and filter it in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CynoTo.Desktop.DataAccess
{
    using SQLite;

    /// <summary>
    /// Each row links one BrandId to one GenericId within a data subset; both ids are indexed.
    /// </summary>
    [SQLite.Table("BrandGeneric")]
    public class BrandGeneric
    {
        private static string _tableName = "BrandGeneric";
        public static string TableName
        {
            get
            {
                return _tableName;
            }
        }

        public int BrandGenericId { get; set; }

        [SQLite.Indexed]
        public int BrandId { get; set; }

        [SQLite.Indexed]
        public int GenericId { get; set; }

        public int DataSubsetId { get; set; }

        /// <summary>
        /// Runs InsertSync on a started task, so the row is written off the calling thread and any
        /// exception surfaces when the returned task is awaited or waited on.
        /// </summary>
        public Task Insert()
        {
            var insertTask = new Task(() =>
            {
                this.InsertSync();
                return;
            });
            insertTask.Start();
            return insertTask;
        }

        public void InsertSync()
        {
            try
            {
                using (var dbase = Database.DBConnection)
                {
                    dbase.Insert(this);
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

        public static void InsertAllSync(List<BrandGeneric> genericsToInsert)
        {
            try
            {
                using (var dbase = Database.DBConnection)
                {
                    dbase.InsertAll(genericsToInsert);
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

        public static List<BrandGeneric> GetAllSync()
        {
            try
            {
                using (var dbase = Database.DBConnection)
                {
                    return dbase.Table<BrandGeneric>().ToList();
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
        /// Matches rows from every data subset, and Distinct removes repeats: rows (BrandId 5,
        /// GenericId 7), (5, 7) and (5, 9) for brandId 5 give [7, 9].
        /// </summary>
        public static List<int> GetGenericsSync(int brandId)
        {
            List<int> result;
            try
            {
                var allDAta = BrandGeneric.GetAllSync();
                result = allDAta.Where(genID => genID.BrandId == brandId).Select(genID => genID.GenericId).Distinct().ToList();
                return result;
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

        public static List<int> GetGenericsSync(Category brand)
        {
            // A generic category maps only to itself. A brand's CategoryId is looked up as
            // BrandId, and a brand with no link rows gives an empty list.
            if (brand.CategoryType == "G") // presumably it's generic
            {
                return new List<int>() { brand.CategoryId };
            }
            else // It's a brand so need to check for generics as well.
            {
                try
                {
                    List<int> result;
                    var allDAta = BrandGeneric.GetAllSync();
                    result = allDAta.Where(genID => genID.BrandId == brand.CategoryId).Select(genID => genID.GenericId).Distinct().ToList();
                    return result;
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
        }

        public static List<int> GetGenericsSync(Category firstBrand, Category secondBrand)
        {
            // Union of both sides' generics: a brand mapping to 7 and 9 together with a generic
            // whose id is 9 gives [7, 9].
            return GetGenericsSync(firstBrand).Concat(GetGenericsSync(secondBrand)).Distinct().ToList();
        }

        /// <summary>
        /// Reverse lookup from a generic id to the first linked BrandId in the current data subset;
        /// returns 0 when there is none or when any exception occurs.
        /// </summary>
        public static int GetSynonymCategory(int id)
        {
            int result = 0;
            SQLiteConnection Connection = null;
            try
            {
                using (Connection = Database.DBConnection)
                {
                    result = Connection.Table<BrandGeneric>().ToList().Where(x => x.GenericId == id && x.DataSubsetId == Database.DataSubsetId).Select(x => x.BrandId).FirstOrDefault();
                }
            }
            catch (SQLiteException) { }
            catch (Exception) { }
            finally
            {
                if (Connection != null)
                {
                    Connection.Dispose();
                }
            }
            return result;
        }
    }
}
