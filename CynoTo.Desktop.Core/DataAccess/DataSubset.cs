/*
 * Maps the DataSubset table and offers static helpers that each open a connection from
 * Database.DBConnection, close it on success or failure, and dispose it through using. InsertAll
 * returns the row count that sqlite-net reports, GetAll returns the whole table and Get returns
 * one row by id.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoTo.Desktop.DataAccess
{
    [Table("DataSubset")]
    public class DataSubset
    {
        private const string _TABLE_NAME = "DataSubset";

        /// <summary>
        /// Unlike the static TableName of the other tables, this one needs an instance.
        /// </summary>
        public string TableName
        {
            get { return DataSubset._TABLE_NAME; }
        }

        public int DataSubsetId { get; set; }
        [Indexed]
        public int DataSetId { get; set; }
        public string DataSubsetName { get; set; }
        public string DataSubsetCurrency { get; set; }
        /// <summary>
        /// DateTime values are stored as ticks, because DBConnection opens every connection with
        /// that option.
        /// </summary>
        public DateTime DateLastUpdated { get; set; }
        public DateTime DatePublished { get; set; }
        public string Remarks { get; set; }
        public bool isDisabled { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }


        /// <summary>
        /// sqlite-net's InsertAll wraps the rows in its own transaction, so a failure leaves none
        /// of them inserted before the exception is rethrown.
        /// </summary>
        public static int InsertAll(List<DataSubset> dataSubsets)
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    var result = 0;
                    result = dbConnection.InsertAll(dataSubsets);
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
        /// Returns every row, or an empty list when the table has none.
        /// </summary>
        public static List<DataSubset> GetAll()
        {
            using (var dbConnection = Database.DBConnection)
            {
                List<DataSubset> dataSubsets = new List<DataSubset>();

                try
                {
                    var dss = dbConnection.Table<DataSubset>();
                    dataSubsets = dss.ToList() ?? dataSubsets;
                    dbConnection.Close();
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

                return dataSubsets;
            }
        }

        /// <summary>
        /// Returns null when no row has the given id, so callers must check the result before using
        /// it.
        /// </summary>
        public static DataSubset Get(int dataSubsetId)
        {
            using (var dbConnection = Database.DBConnection)
            {
                DataSubset dataSubsetSubset;
                try
                {
                    dataSubsetSubset = new DataSubset();
                    dataSubsetSubset = dbConnection.Table<DataSubset>().FirstOrDefault(x => x.DataSubsetId == dataSubsetId);
                    dbConnection.Close();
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

                return dataSubsetSubset;
            }
        }
    }
}
