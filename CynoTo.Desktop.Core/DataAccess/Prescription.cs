/*
 * Maps the Prescription table and reads prescription text by item category. Rows with
 * PrescriptionTypeId 1 are read separately: GetPrescriptionContent returns one such row's text,
 * and GetContentIds returns the IDs of such rows for several categories. GetPrescriptionInfo joins
 * all other types with PrescriptionType to return labelled entries in sequence order. Each method
 * closes its connection when done or on failure, and rethrows any error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace CynoTo.Desktop.DataAccess
{
    [Table("Prescription")]
    public class Prescription
    {
        private const string tableName = "Prescription";

        public static string TableName
        {
            get { return tableName; }
        }

        [Indexed]
        public int PrescriptionId { get; set; }

        [Indexed]
        public int ItemCategoryId { get; set; }

        public int PrescriptionTypeId { get; set; }

        public string PrescriptionText { get; set; }

        public static int InsertAll(List<Prescription> prescriptions)
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    int result = 0;
                    // Returns the row count reported by InsertAll; the list is written as given.
                    result = dbConnection.InsertAll(prescriptions);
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

        public static string GetPrescriptionContent(int itemCategoryId)
        {
            // The empty string is returned when no row matches.
            string result = string.Empty;
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    // For category 42 this reads rows WHERE ItemCategoryId = 42 AND
                    // PrescriptionTypeId = 1; the type number is fixed rather than passed in.
                    string queryString = string.Format("SELECT PrescriptionText FROM {0} WHERE ItemCategoryId = {1} AND PrescriptionTypeId = {2};",
                                                       TableName, itemCategoryId, 1 /* Type defined in Master_DB */);

                    // Query returns every match, and only the first is used.
                    Prescription queryResult = dbConnection.Query<Prescription>(queryString).FirstOrDefault();
                    // A matching row whose text is NULL makes the result null rather than the
                    // empty default.
                    result = queryResult != null ? queryResult.PrescriptionText : result;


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

                // Reached only on success; the using block then disposes the connection as well.
                dbConnection.Close();
            }

            return result;
        }

        /// <summary>
        /// Get Content IDs from the given Item Categories
        /// </summary>
        /// <returns>The content ids.</returns>
        /// <param name="itemCategoryIds">Item category identifiers.</param>
        public static List<int> GetContentIds(List<int> itemCategoryIds)
        {
            // Starts empty, so a method that finds no matching rows returns an empty list.
            List<int> result = new List<int>();

            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    // Keeps rows whose category is in the given list and whose type is 1. For
                    // categories [5, 8], the PrescriptionIds of the type-1 rows in those two
                    // categories are returned.
                    var queryResult = dbConnection.Table<Prescription>()
                                             .Where(p => itemCategoryIds.Contains(p.ItemCategoryId) && p.PrescriptionTypeId == 1);
                    result = queryResult.Select(p => p.PrescriptionId).ToList();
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

            return result;
        }

        /// <summary>
        /// Get Prescription Labels 
        /// </summary>
        /// <returns>The prescription info.</returns>
        /// <param name="itemCategory">Item category.</param>
        public static List<PrescriptionInfo> GetPrescriptionInfo(int itemCategory)
        {
            var resultList = new List<PrescriptionInfo>();
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    // Joins each non-type-1 prescription of the category with its PrescriptionType
                    // for name, colour and sequence. DISTINCT drops repeated combinations of the
                    // five selected columns, and ORDER BY TypeSequence sets the order of the
                    // entries.
                    string queryString = string.Format("SELECT DISTINCT PrescriptionType.TypeName, PrescriptionType.TypeColour," +
                                                       " Prescription.PrescriptionText, Prescription.ItemCategoryId, PrescriptionType.TypeSequence FROM Prescription, PrescriptionType WHERE Prescription.ItemCategoryId = {0} AND Prescription.PrescriptionTypeId = PrescriptionType.PrescriptionTypeId AND PrescriptionType.PrescriptionTypeId <> 1" +
                                                       " ORDER BY PrescriptionType.TypeSequence;", itemCategory);

                    List<PrescriptionInfo> queryResult = dbConnection.Query<PrescriptionInfo>(queryString);
                    // The list from Query is returned as is when it is not null.
                    resultList = queryResult != null ? queryResult : resultList;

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

            return resultList;
        }
    }

    /// <summary>
    /// Result row of the join in GetPrescriptionInfo; its property names match the selected column
    /// names so the query mapper can fill them.
    /// </summary>
    public class PrescriptionInfo
    {
        public int TypeColour { get; set; }

        public string TypeName { get; set; }

        public int ItemCategoryId { get; set; }

        public string PrescriptionText { get; set; }

        public int TypeSequence { get; set; }
    }
}
