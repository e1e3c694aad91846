/*
 * Maps one row that links a generic to an interaction master, with InteractionGroup placing it on
 * one side of the pairs that the Interaction view builds. Rows can be inserted one at a time,
 * either synchronously or as a task, or as a list on a connection opened and disposed for each
 * call.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CynoTo.Desktop.DataAccess
{
    [Table("InteractionDetail")]
    public class InteractionDetail
    {
        private static string _tableName = "InteractionDetail";

        public static string TableName
        {
            get { return InteractionDetail._tableName; }
        }

        public int InteractionDetailId { get; set; }
        [Indexed]
        public Int32 GenericId { get; set; }
        [Indexed]
        public Int32 InteractionMasterId { get; set; }
        /// <summary>
        /// The Interaction view takes group 1 as the first generic and pairs it only with rows of
        /// the other group under the same master.
        /// </summary>
        public bool InteractionGroup { get; set; }

        /// <summary>
        /// Starts InsertSync on a task; its exceptions surface through the returned task.
        /// </summary>
        public Task Insert()
        {
            Task task = new Task(() => { this.InsertSync(); });
            task.Start();
            return task;
        }
        /// <summary>
        /// The connection is closed after the insert, whether it succeeds or fails.
        /// </summary>
        public void InsertSync()
        {
            var dbConnection = Database.DBConnection;
            try
            {
                dbConnection.Insert(this);
                dbConnection.Close();
            }
            catch (SQLiteException ex)
            {
                dbConnection.Close();
                throw;
            }
            catch (Exception)
            {
                dbConnection.Close();
                throw;
            }
        }

        public static void InsertAllSync(List<InteractionDetail> detailsToInsert)
        {
            try
            {
                using (var dbConnection = Database.DBConnection)
                {
                    dbConnection.InsertAll(detailsToInsert);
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
    }
}
