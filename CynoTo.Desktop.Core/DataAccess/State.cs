using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;

namespace CynoTo.Desktop.DataAccess
{
    /// <summary>
    /// The saved interaction selection. A row with Parent 0 is a selected interactor; the generics
    /// of a selected brand are saved under it with the brand id as Parent.
    /// </summary>
    [Table("State")]
    public class State
    {
        private const string _tableName = "State";

        public static string TableName { get { return _tableName; } }

        public int DrugID { get; set; }

        public bool IsMarked { get; set; }

        public int Parent { get; set; }

        public static Task<List<State>> GetStateAsync()
        {
            var getStateTask = new Task<List<State>>(() =>
            {
                return GetState();
            });
            getStateTask.Start();
            return getStateTask;
        }

        public static List<State> GetState()
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    var result = dbConnection.Table<State>().ToList();
                    dbConnection.Close();
                    return result;
                }
                catch (SQLiteException)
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
        }

        /// <summary>
        /// Replaces every saved row with the given ones in one transaction, so a failure keeps the
        /// previous selection.
        /// </summary>
        public static FuncResult Insert(List<State> states)
        {
            var result = new FuncResult();
            using (var dbConnection = Database.DBConnection)
            {
                dbConnection.BeginTransaction();
                try
                {
                    dbConnection.DeleteAll<State>();
                    dbConnection.InsertAll(states);
                    dbConnection.Commit();
                    result.Success();
                }
                catch (SQLiteException e)
                {
                    dbConnection.Rollback();
                    result.Failure("Database error occured: " + e.Message);
                }
                catch (Exception e)
                {
                    dbConnection.Rollback();
                    result.Failure(e.Message);
                }
                dbConnection.Close();
            }
            return result;
        }
    }
}
