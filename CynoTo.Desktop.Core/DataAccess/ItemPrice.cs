/*
 * Maps the ItemPrice table and bulk-inserts price rows. The prices are nullable decimals, so a
 * missing trade, retail or in-patient price is stored as NULL rather than zero.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace CynoTo.Desktop.DataAccess
{
    [Table("ItemPrice")]
    public class ItemPrice
    {
        private const string _tableName = "ItemPrice";

        public static string TableName { get { return _tableName; } }

        public int ItemPriceId { get; set; }

        [Indexed]
        public int ItemId { get; set; }

        public decimal? TradePrice { get; set; }

        public decimal? RetailPrice { get; set; }

        public decimal? InPatientPrice { get; set; }

        public bool AutoUpdatePrice { get; set; }

        [Indexed]
        public int DataSubsetId { get; set; }

        public static int InsertAll(List<ItemPrice> itemPrices)
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    int result = 0;
                    // Returns the row count from InsertAll. The connection is closed before
                    // returning and disposed by the using block; on failure it is closed and the
                    // exception rethrown unchanged.
                    result = dbConnection.InsertAll(itemPrices);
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
