/*
 * Reads drug interactions among a set of generic IDs and maps rows of the InteractionMaster table.
 * GetInteractionsByGenericsSync queries the Interaction table for pairs whose generics are both in
 * the given set. SetReferredFields then replaces reference fields that hold numeric IDs with text
 * from the matching InteractionMaster rows, and the resolved rows are copied into
 * InteractionMaster objects. InsertSync stores one row. On a database failure, the connection from
 * Database.DBConnection is closed and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace CynoTo.Desktop.DataAccess
{
    [Table("InteractionMaster")]
    public class InteractionMaster
    {
        /// <summary>
        /// Backs TableName, which SetReferredFields uses to build both the table name and the key
        /// column name ("{0}Id" becomes InteractionMasterId), so the two must stay in step.
        /// </summary>
        static string _tableName = "InteractionMaster";

        public static string TableName { get { return _tableName; } }

        [Indexed]
        public int InteractionMasterId { get; set; }

        public string AdditionalInfo { get; set; }

        public string Severity { get; set; }

        public string Effect { get; set; }

        public string Mechanism { get; set; }

        public string Management { get; set; }

        public string BookReference { get; set; }

        #region helpers

        /// <summary>
        /// [Ignore] keeps these helper properties out of the table mapping, so the connection never
        /// reads or writes them. GetInteractionsByGenericsSync fills FirstGeneric and SecondGeneric
        /// from Interaction rows.
        /// </summary>
        [Ignore]
        public int FirstGeneric { get; set; }

        [Ignore]
        public int SecondGeneric { get; set; }

        [Ignore]
        public List<int> AssociatedFirstGenerics { get; set; }

        [Ignore]
        public List<int> AssociatedSecondGenerics { get; set; }

        #endregion

        #region Static Methods

        /// <summary>
        /// Get all the Interactions between all the given generics
        /// </summary>
        /// <returns>The interactions by generics sync.</returns>
        /// <param name="allReferredGenIDs">All referred genids.</param>
        public static List<InteractionMaster> GetInteractionsByGenericsSync(List<int> allReferredGenIDs)
        {
            // Null or empty input returns an empty list without querying, which also avoids
            // building an empty IN () clause.
            if (allReferredGenIDs == null || allReferredGenIDs.Count < 1)
            {
                return new List<InteractionMaster>();
            }

            // Joins the IDs for SQL, e.g. [3, 7] gives "3,7". The same list fills both IN clauses,
            // so a row matches only when both of its generics are among the given IDs. Stored
            // pairs (3,7) and (7,3) would both be returned.
            string interactionIds = String.Join(",", allReferredGenIDs);

            var dbConnection = Database.DBConnection;
            try
            {
                string queryString = String.Format("SELECT * FROM Interaction WHERE FirstGeneric IN ({0}) AND SecondGeneric IN ({0})", interactionIds);
                List<InteractionModel> queryResult = dbConnection.Query<InteractionModel>(queryString);

                if (queryResult == null || queryResult.Count == 0)
                {
                    return new List<InteractionMaster>();
                }

                // Must run before the projection below, because it rewrites the numeric reference
                // strings on the InteractionModel objects in place.
                SetReferredFields(dbConnection, queryResult);

                // Copies each resolved row. AdditionalInfo passes through as stored because it is
                // not one of the resolved fields.
                var result = queryResult.Select(interact => new InteractionMaster
                {
                    InteractionMasterId = interact.InteractionMasterId,
                    FirstGeneric = interact.FirstGeneric,
                    SecondGeneric = interact.SecondGeneric,
                    Severity = interact.Severity,
                    Effect = interact.Effect,
                    Management = interact.Management,
                    Mechanism = interact.Mechanism,
                    BookReference = interact.BookReference,
                    AdditionalInfo = interact.AdditionalInfo
                }).ToList();
                return result;
            }
            catch (SQLiteException exception)
            {
                // Closes the connection and rethrows; "throw;" keeps the original stack trace, and
                // both catch blocks behave the same.
                dbConnection.Close();
                throw; // throw the exception to sync service
            }
            catch (Exception exception)
            {
                dbConnection.Close();
                throw; // throw the exception to sync service
            }
        }

        /// <summary>
        /// This method sets Severity, Effect, Mechanism, Management and BookReference from Int to String values
        /// </summary>
        /// <param name="dbConnection">Db connection.</param>
        /// <param name="allInteractions">All interactions.</param>
        static void SetReferredFields(SQLiteConnection dbConnection, List<InteractionModel> allInteractions)
        {
            // Distinct master IDs are gathered from all five fields of every row so that a single
            // query serves them all. For example, Severity "4" on two rows adds 4 only once.
            List<int> allReferredIds = new List<int>();

            int value;

            foreach (InteractionModel interaction in allInteractions)
            {
                if (Int32.TryParse(interaction.Severity, out value) && !allReferredIds.Contains(value))
                {
                    allReferredIds.Add(value);
                }

                if (Int32.TryParse(interaction.Effect, out value) && !allReferredIds.Contains(value))
                {
                    allReferredIds.Add(value);
                }

                if (Int32.TryParse(interaction.Mechanism, out value) && !allReferredIds.Contains(value))
                {
                    allReferredIds.Add(value);
                }

                if (Int32.TryParse(interaction.Management, out value) && !allReferredIds.Contains(value))
                {
                    allReferredIds.Add(value);
                }

                if (Int32.TryParse(interaction.BookReference, out value) && !allReferredIds.Contains(value))
                {
                    allReferredIds.Add(value);
                }
            }

            // If no field parsed as an integer, there is nothing to look up and every row keeps
            // its stored text.
            if (allReferredIds.Count <= 0)
            {
                return; // nothing to do further
            }

            // With collected IDs 4 and 9, this builds SELECT * FROM InteractionMaster WHERE
            // InteractionMasterId IN (4,9).
            string queryString = String.Format("SELECT * FROM {0} WHERE {0}Id IN ({1})", TableName, String.Join(",", allReferredIds.ToArray()));

            List<InteractionMaster> queryResult = dbConnection.Query<InteractionMaster>(queryString);

            if (queryResult == null)
            {
                return; // nothing to set right now
            }

            // Second pass: each field that parses as an integer becomes the same-named column of
            // the master row with that ID, or "" when no such row came back. Fields that do not
            // parse are left unchanged.
            foreach (InteractionModel interaction in allInteractions)
            {
                if (Int32.TryParse(interaction.Severity, out value))
                {
                    // If several master rows share the ID, the first one returned is used.
                    InteractionMaster temp = queryResult.FirstOrDefault(x => x.InteractionMasterId == value);
                    interaction.Severity = temp != null ? temp.Severity : "";
                }

                if (Int32.TryParse(interaction.Effect, out value))
                {
                    InteractionMaster temp = queryResult.FirstOrDefault(x => x.InteractionMasterId == value);
                    interaction.Effect = temp != null ? temp.Effect : "";
                }

                if (Int32.TryParse(interaction.Mechanism, out value))
                {
                    InteractionMaster temp = queryResult.FirstOrDefault(x => x.InteractionMasterId == value);
                    interaction.Mechanism = temp != null ? temp.Mechanism : "";
                }

                if (Int32.TryParse(interaction.Management, out value))
                {
                    InteractionMaster temp = queryResult.FirstOrDefault(x => x.InteractionMasterId == value);
                    interaction.Management = temp != null ? temp.Management : "";
                }

                if (Int32.TryParse(interaction.BookReference, out value))
                {
                    InteractionMaster temp = queryResult.FirstOrDefault(x => x.InteractionMasterId == value);
                    interaction.BookReference = temp != null ? temp.BookReference : "";
                }
            }
        }

        #endregion

        #region Instance Methods

        /// <summary>
        /// Inserts this object as an InteractionMaster row, skipping the [Ignore] helpers, and
        /// returns the row count reported by Insert.
        /// </summary>
        public int InsertSync()
        {
            var dbConnection = Database.DBConnection;
            try
            {
                return dbConnection.Insert(this);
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

        #endregion
    }

    /// <summary>
    /// Row shape of the Interaction table. Its five reference fields hold either text or an
    /// InteractionMaster ID as a string until SetReferredFields resolves them.
    /// </summary>
    class InteractionModel
    {
        public int InteractionMasterId { get; set; }

        public string AdditionalInfo { get; set; }

        public string Severity { get; set; }

        public string Effect { get; set; }

        public string Mechanism { get; set; }

        public string Management { get; set; }

        public string BookReference { get; set; }

        public int FirstGeneric { get; set; }

        public int SecondGeneric { get; set; }
    }
}
