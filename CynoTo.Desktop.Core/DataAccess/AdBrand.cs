/*
 * Looks up a recommended-brand ad row for the current data subset (Database.DataSubsetId) by
 * content id, by category id, or by file-name prefix. Each lookup opens its own connection from
 * Database.DBConnection and disposes it before returning. It returns null when nothing matches or
 * when any exception is raised.
 */
using System;
using System.Linq;

namespace CynoTo.Desktop.DataAccess
{
    using SQLite;

    /// <summary>
    /// Maps to the RecommendedBrands table; _tableName repeats that name for the raw SQL queries
    /// below.
    /// </summary>
    [SQLite.Table("RecommendedBrands")]
    public class AdBrand
    {
        private static string _tableName = "RecommendedBrands";

        [SQLite.AutoIncrement, SQLite.PrimaryKey]
        public int RecommendedBrandId { get; set; }
        public int ContentId { get; set; }
        public string FileName { get; set; }
        public int CompanyId { get; set; }
        public int BrandId { get; set; }
        public int DataSubsetId { get; set; }

        /// <summary>
        /// Tries a direct match on ContentId first. Only if none exists does it fall back to ads
        /// whose ContentId equals the TherapeuticId of the ItemCategory rows for contentId. Both
        /// paths are limited to the current data subset.
        /// </summary>
        private static AdBrand GetAdForContent(int contentId)
        {
            AdBrand result = null;
            var Connection = Database.DBConnection;
            try
            {
                result = Connection.Table<AdBrand>().FirstOrDefault(x => x.ContentId == contentId && x.DataSubsetId == Database.DataSubsetId);
                if (result == null)
                {
                    var query = string.Format(@"SELECT DISTINCT Ad.* " +
                        "FROM {0} I JOIN {1} Ad ON I.TherapeuticId = Ad.ContentId WHERE I.ContentId = ? AND Ad.DatasubsetId = ?",
                         ItemCategory.TableName, _tableName);
                    // DISTINCT plus FirstOrDefault means several matching therapeutic rows still
                    // yield a single ad.
                    result = Connection.Query<AdBrand>(query, contentId, Database.DataSubsetId).FirstOrDefault();
                }
            }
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

        /// <summary>
        /// With isBrand false the id is treated as a content id. Otherwise it is a CategoryId, and
        /// the result is the ad with the lowest ContentId linked to that category either directly
        /// or through its TherapeuticId.
        /// </summary>
        public static AdBrand GetAd(int brandOrContentId, bool isBrand)
        {
            AdBrand result = null;
            if (!isBrand)
            {
                result = GetAdForContent(brandOrContentId);
            }
            else
            {
                using (var dbaseConnection = Database.DBConnection)
                {
                    try
                    {
                        var query = string.Format("SELECT A.* FROM {0} AS A JOIN {1} AS B ON A.ContentId = B.ContentId " +
                            " OR A.ContentId = B.TherapeuticId WHERE B.CategoryId = ? AND A.DatasubsetId = ?" +
                            " ORDER BY A.ContentId LIMIT 1", _tableName, CategoryInfo.TableName);
                        result = dbaseConnection.Query<AdBrand>(query, brandOrContentId, Database.DataSubsetId).FirstOrDefault();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            return result;
        }

        public static AdBrand GetAdWithFileName(string bottomFileNameStart)
        {
            AdBrand result = null;
            var Connection = Database.DBConnection;
            try
            {
                // Loads the whole table into memory and filters there. The prefix test ignores
                // case, so a prefix of "abc" matches a FileName starting with "ABC", and rows with
                // a null FileName are skipped.
                result = Connection.Table<AdBrand>().ToList().Where(x => x.FileName != null && x.FileName.StartsWith(bottomFileNameStart, StringComparison.OrdinalIgnoreCase) && x.DataSubsetId == Database.DataSubsetId).FirstOrDefault();
               
            }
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
