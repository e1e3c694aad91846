/*
 * Stores request times per terminal and checks whether a given time is already recorded for that
 * terminal.
 */
using System;
using System.Linq;
using SQLite;


namespace CynoTo.Desktop.DataAccess
{
    [Table("RequestHistory")]
    public class RequestHistory
    {
        private const string _tableName = "RequestHistory";

        public static string TableName { get { return _tableName; } }

        /// <summary>
        /// SQLite assigns this key on insert, so callers need not set it.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int RequestHistoryId { get; set; }

        [Indexed]
        public int TerminalId { get; set; }

        public DateTime RequestTime { get; set; }

        /// <summary>
        /// Returns true when a row for this TerminalId has exactly this RequestTime and false when
        /// none has. Without a limit, all of the terminal's rows are searched. The caller supplies
        /// the connection and keeps ownership; it is not closed here.
        /// </summary>
        public bool? IsValidRequestTime(SQLiteConnection dbConnection, int? limit = null)
        {
            try
            {
                if (limit == null)
                {
                    return dbConnection.Table<RequestHistory>()
                                             .Where(x => x.TerminalId == this.TerminalId)
                                             .Any(x => x.RequestTime == this.RequestTime);
                }
                else
                {
                    // With a limit, only the terminal's newest N requests by time are searched.
                    // For example, limit 5 checks the five latest.
                    return dbConnection.Table<RequestHistory>()
                                             .Where(x => x.TerminalId == this.TerminalId)
                                             .OrderByDescending(x => x.RequestTime)
                                             .Take(limit.Value)
                                             .Any(x => x.RequestTime == this.RequestTime);
                }
            }
            catch {
                // Any exception from the query is reported as null instead of being thrown.
                return null;
            }
        }

    }
}
