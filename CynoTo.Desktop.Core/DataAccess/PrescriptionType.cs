/*
 * Maps the PrescriptionType table, whose name, sequence and colour
 * Prescription.GetPrescriptionInfo joins into prescription labels, and bulk-inserts rows of it.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace CynoTo.Desktop.DataAccess
{
    [Table("PrescriptionType")]
    public class PrescriptionType
    {
        private const string TABLE_NAME = "PrescriptionType";

        public static string TableName
        {
            get { return TABLE_NAME; }
        }

        [Indexed]
        public int PrescriptionTypeId { get; set; }

        public string TypeName { get; set; }

        /// <summary>
        /// Sets the order in which GetPrescriptionInfo returns entries.
        /// </summary>
        public int TypeSequence { get; set; }

        public int TypeColour { get; set; }

        public static int InsertAll(List<PrescriptionType> prescriptionTypes)
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    int result = 0;
                    // Returns the row count from InsertAll. On any exception the connection is
                    // closed and the error rethrown unchanged.
                    result = dbConnection.InsertAll(prescriptionTypes);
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
    }
}
