/*
 * Maps the CategoryInfo table, a flat search list that UpdateAllRecords refills from the Brand,
 * GetSearchables and GenericMiscellaneous views during Database.UpdateDatabase. CategoryName can
 * hold two parts around a "||" separator, and the two Extract methods split out the text before
 * and after it. GetByName escapes quote characters and prefix-matches that combined text. The
 * static helpers open their own connections, except UpdateAllRecords, which uses the caller's.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoTo.Desktop.DataAccess
{
    [Table("CategoryInfo")]
    public class CategoryInfo
    {
        private const string tableName = "CategoryInfo";
        /// <summary>
        /// Lets SQL text built with string.Format name the same table that the Table attribute
        /// maps.
        /// </summary>
        public static string TableName
        {
            get { return CategoryInfo.tableName; }
        }

        [AutoIncrement, PrimaryKey, Indexed]
        public int CategoryModelId { get; set; }
        [Indexed]
        public int DataSubsetId { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public int CompanyId { get; set; }
        public int ItemCategoryId { get; set; }
        public int ContentId { get; set; }
        public int TherapeuticId { get; set; }
        public int DrugCategoryId { get; set; }

        /// <summary>
        /// Filled from the Brand view's COUNT of linked generics; rows from GetSearchables carry 0
        /// and rows from GenericMiscellaneous carry -1.
        /// </summary>
        public int GenericCount { get; set; }


        /// <summary>
        /// Each call opens and disposes its own connection, and failures are rethrown unchanged.
        /// </summary>
        public static void InsertAllSync(List<CategoryInfo> allCategories)
        {
            try
            {
                using (var dbConnection = Database.DBConnection)
                {
                    dbConnection.InsertAll(allCategories);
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
        /// Reads each of the three views as CategoryInfo rows, joins them in that order and inserts
        /// them all. It neither opens nor closes a connection, so it joins whatever transaction the
        /// caller holds. UpdateDatabase calls it after emptying this table and inserting the new
        /// data.
        /// </summary>
        public static void UpdateAllRecords(SQLiteConnection dbConnection)
        {
            string sqlQuery = string.Format(@"SELECT * FROM Brand;");
            var brandList = dbConnection.Query<CategoryInfo>(sqlQuery);

            sqlQuery = string.Format(@"SELECT * FROM GetSearchables;");
            var searchables = dbConnection.Query<CategoryInfo>(sqlQuery);

            brandList = brandList.Concat(searchables).ToList();

            sqlQuery = string.Format(@"SELECT * FROM GenericMiscellaneous;");
            searchables = dbConnection.Query<CategoryInfo>(sqlQuery);

            brandList = brandList.Concat(searchables).ToList();

            searchables = null;
            dbConnection.InsertAll(brandList);
        }

        /// <summary>
        /// Returns the trimmed text before "||" when a name is present and CategoryId is under
        /// 1000000, and an empty string otherwise. For example, "Abc || Xyz" gives index 4 and the
        /// result "Abc".
        /// </summary>
        public string ExtractBrandName()
        {
            if (CategoryName != null && CategoryName != "" && CategoryId < 1000000)
            {
                var index = CategoryName.IndexOf(@"||");
                var brand = CategoryName.Substring(0, index).Trim();
                return brand;
            }

            return "";
        }

        /// <summary>
        /// The offset of 2 skips the "||", and Trim drops a space around it. For example, "Abc ||
        /// Xyz" gives index 4, the start becomes 6, and the result is "Xyz".
        /// </summary>
        public string ExtractCompanyName()
        {
            string company = "";
            var index = CategoryName.IndexOf(@"||");
            if (index != -1)
            {
                index += 2;
                company = CategoryName.Substring(index, (CategoryName.Length - index)).Trim();
            }

            return company;
        }

        /// <summary>
        /// Returns the first row whose CategoryName starts with the given text. When none matches,
        /// it returns a new CategoryInfo with default values, not null.
        /// </summary>
        public static CategoryInfo GetByName(string nameWithCompany)
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    char[] searchString = new char[] { '`', '\'', 'ï', '’' };
                    var occurenceIndex = 0;

                    // Each pass resumes two characters past the last match, which steps over the
                    // inserted backslash and the quote after it. For "Abc's", the search starts at
                    // 2, finds the quote at 3 and makes "Abc\'s". The next search starts at 5,
                    // finds nothing and ends the loop.
                    while (occurenceIndex != -1)
                    {
                        occurenceIndex += 2;
                        // The bound check keeps IndexOfAny from getting a start index beyond the
                        // string's length.
                        occurenceIndex = occurenceIndex <= nameWithCompany.Length ? nameWithCompany.IndexOfAny(searchString, occurenceIndex) : -1;
                        if (occurenceIndex != -1)
                        {
                            nameWithCompany = nameWithCompany.Insert(occurenceIndex, String.Format("{0}", '\\'));
                        }
                    }

                    // The value is bound as a parameter, and "|| '%'" makes it a prefix match.
                    // The ESCAPE clause makes each inserted backslash match the quote after it.
                    string sqlQuery = string.Format(@"SELECT * FROM {0} WHERE CategoryName LIKE ? || '%' ESCAPE '\';", CategoryInfo.TableName);
                    var categoryInfo = dbConnection.Query<CategoryInfo>(sqlQuery, nameWithCompany);

                    if (categoryInfo != null && categoryInfo.Count > 0)
                        return categoryInfo[0];
                    else
                        return new CategoryInfo();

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

    }
}
