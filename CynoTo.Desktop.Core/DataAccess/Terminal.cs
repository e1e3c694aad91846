/*
 * Stores and queries registered client terminals and their request history in SQLite. The static
 * part also keeps a marker file beside the database, which is renamed after writes so that other
 * processes can see a change. Each instance or static method opens its own connection from
 * Database.DBConnection, works on the Terminal and RequestHistory tables, and closes the
 * connection before returning. Most failures come back as null, false or a Failure result rather
 * than as an exception. A busy or locked database makes VerifyTerminal and Delete call themselves
 * again. NotifyChange and the static constructor share notificationFilePath and counter.
 */
using CynoTo.Desktop.DataAccess.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using SQLite;
using System.Text.RegularExpressions;
using System.Configuration;

namespace CynoTo.Desktop.DataAccess
{
    [Table("Terminal")]
    public class Terminal
    {
        /// <summary>
        /// Table name used in the raw SQL of GetAllTerminals; the static constructor sets it to the
        /// same value as the Table attribute.
        /// </summary>
        private static readonly string TableName;
        private static string notificationFileName;
        private static string dataDir;
        private static string notificationFilePath;
        /// <summary>
        /// Numeric suffix for the next renamed marker file. NotifyChange increments it before
        /// attempting the move, so a failed move still uses up a number.
        /// </summary>
        private static int counter = 36566;
        /// <summary>
        /// The value changes after each successful NotifyChange, so a copy read earlier can point
        /// to a file that has since been renamed.
        /// </summary>
        public static string NotificationFilePath
        {
            get
            {
                return notificationFilePath;
            }
        }
        /// <summary>
        /// Runs once, before the type is first used. Directory.GetFiles runs before the
        /// Directory.Exists check, so the database directory must already exist at that point.
        /// </summary>
        static Terminal()
        {
            TableName = "Terminal";
            dataDir = Path.GetDirectoryName(Database.DbFilePath);
            notificationFileName = Database.NotifierFileName;
            notificationFilePath = Path.Combine(dataDir, notificationFileName);

            //Clear older notification files.
            var notificationFiles = Directory.GetFiles(dataDir);
            if (notificationFiles != null)
            {
                foreach (var file in notificationFiles)
                {
                    // The pattern is matched against the full path and is not anchored, so both
                    // dbEdit.bin and dbEdit_36570.bin match. This clears marker files left by
                    // earlier runs before a fresh one is created below.
                    if (Regex.IsMatch(file, "dbEdit(_){0,1}[0-9]*.bin"))
                    {
                        try
                        {
                            // A file that cannot be deleted, for example because it is open
                            // elsewhere, is left in place, and the loop continues.
                            File.Delete(file);
                        }
                        catch (Exception) {/*Skip deleting if file is in use.*/}
                    }
                }
            }

            //Initialize notification file.
            if (Directory.Exists(dataDir) && !File.Exists(notificationFilePath))
            {
                // File.Create returns an open stream; closing it at once releases the handle so
                // NotifyChange can later move the file.
                File.Create(Path.Combine(dataDir, notificationFileName)).Close();
            }
        }

        /// <summary>
        /// Does nothing unless the current marker exists. Example: with counter at 36566, the
        /// marker is moved to dbEdit_36566.bin; the next call moves that file to dbEdit_36567.bin.
        /// If the move throws, the exception is ignored and the stored path stays unchanged.
        /// </summary>
        private static void NotifyChange()
        {
            if (File.Exists(notificationFilePath))
            {
                try
                {
                    //File move will let file watchers monitoring the file to raise events. 
                    //File watch doesn't seem to work on File.Create
                    var newPath = Path.Combine(dataDir, string.Format("dbEdit_{0}.bin", counter++));
                    File.Move(notificationFilePath, newPath);
                    // The new name must be stored, because the next call checks for and moves this
                    // path.
                    notificationFilePath = newPath;
                }
                catch (Exception)
                { /*Not handling as this will not stop app */}
            }
        }
        /// <summary>
        /// The value 0 (default(int)) means not yet saved or not found. GetVerifiedTerminalId
        /// returns 0 in that case, and AddTerminal resets to 0 before inserting.
        /// </summary>
        [AutoIncrement, PrimaryKey]
        public int TerminalId { get; set; }

        [Unique]
        public string DeviceIdentifier { get; set; }

        /// <summary>
        /// NOCASE applies only to comparisons that SQLite performs. Filters applied in memory after
        /// ToList(), as in UpdateDownloadDate, use C# string equality and are case-sensitive.
        /// </summary>
        [Unique, Collation("NOCASE")]
        public string IPAddress { get; set; }

        [Collation("NOCASE")]
        public string ComputerName { get; set; }

        public DateTime? DataLastDownloaded { get; set; }

        /// <summary>
        /// Not stored in the table; only Delete sets it, on this instance, after its commit
        /// succeeds.
        /// </summary>
        [Ignore]
        public bool IsDeleted { get; private set; }

        /// <summary>
        /// Not a column. GetAllTerminals fills it from the newest RequestHistory time, and
        /// AddTerminal and AddOrUpdateTerminal write it as the RequestTime of a new history row.
        /// </summary>
        [Ignore]
        public DateTime LastRequestTime { get; set; }

        /// <summary>
        /// Returns true when the terminal is registered and either has no history or has a history
        /// time within 61 seconds of the timestamp. It returns false when no row matches all three
        /// identity fields, and null on other errors. Example: after a successful request only the
        /// newest entry is checked, so a timestamp of 12:00:30 against a newest entry of 12:00:00
        /// (30 s apart) gives true.
        /// </summary>
        public bool? VerifyTerminal(DateTime lastRequestTimeStamp, bool isLastRequestSuccessful)
        {
            var threshold = isLastRequestSuccessful ? 1 : 10;
            try
            {
                using (var dbConnection = Database.DBConnection)
                {
                    try
                    {
                        // Side effect: this.TerminalId is overwritten with the stored id, or with
                        // 0 when the terminal is not registered.
                        TerminalId = GetVerifiedTerminalId(dbConnection);

                        if (TerminalId != default(int))
                        {
                            // Sorting is newest first, so Take(threshold) below looks at the most
                            // recent 1 or 10 entries.
                            var requestHistory = dbConnection.Table<RequestHistory>().Where(x => x.TerminalId == TerminalId)
                                                             .OrderByDescending(x => x.RequestTime)
                                                             .ToList();

                            return requestHistory == null || requestHistory.Count == 0
                                || requestHistory.Take(threshold).Any(x => Math.Abs((x.RequestTime - lastRequestTimeStamp).TotalSeconds) < 61);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    catch (SQLiteException ex)
                    {
                        // On busy or locked, the connection is rolled back if needed and closed,
                        // and the method calls itself with the same arguments. No retry count is
                        // kept, so it repeats for as long as this error recurs.
                        if (ex.Result == SQLite3.Result.Busy || ex.Result == SQLite3.Result.Locked)
                        {
                            if (dbConnection.IsInTransaction)
                                dbConnection.Rollback();
                            dbConnection.Close();
                            return VerifyTerminal(lastRequestTimeStamp, isLastRequestSuccessful);
                        }
                        return null;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    finally
                    {
                        dbConnection.Close();
                    }
                }
            }
            catch
            {
                // Any exception that escapes the inner handlers, for example while obtaining the
                // connection, is replaced by AppException.
                throw new AppException();
            }
        }

        /// <summary>
        /// Removes the terminal row and all of its request history in one transaction. A busy or
        /// locked database is retried recursively. Any other SQLite error is returned as a
        /// Failure.
        /// </summary>
        public FuncResult Delete()
        {
            var result = new FuncResult();
            using (var dbConnection = Database.DBConnection)
            {
                dbConnection.BeginTransaction();
                try
                {
                    // A missing terminal row is not an error; its history rows are still removed
                    // and the result is Success.
                    var terminal = dbConnection.Table<Terminal>().Where(x => x.TerminalId == TerminalId).FirstOrDefault();
                    if (terminal != null)
                    {
                        dbConnection.Delete(terminal);
                    }

                    var terminalHistory = dbConnection.Table<RequestHistory>().Where(x => x.TerminalId == TerminalId).ToList();
                    if (terminalHistory != null)
                    {
                        foreach (var hospital in terminalHistory)
                        {
                            dbConnection.Delete(hospital);
                        }
                    }
                    dbConnection.Commit();
                    // Set only after a successful commit, so IsDeleted never reports a rolled-back
                    // deletion.
                    this.IsDeleted = true;
                    result.Success();
                    NotifyChange();
                }
                catch (SQLiteException ex)
                {
                    if (ex.Result == SQLite3.Result.Busy || ex.Result == SQLite3.Result.Locked)
                    {
                        if (dbConnection.IsInTransaction)
                            dbConnection.Rollback();
                        dbConnection.Close();
                        // The recursive call opens its own connection and transaction, and its
                        // FuncResult is returned directly.
                        return Delete();
                    }
                    result.Failure("Database Error occured at Hospital Server");
                }
                catch (Exception ex)
                {
                    result.Failure("Error occured at Hospital Server");
                }
                finally
                {
                    // IsInTransaction is still true only when Commit was not reached, so this
                    // rolls back failed attempts and leaves committed work alone.
                    if (dbConnection.IsInTransaction)
                        dbConnection.Rollback();
                    dbConnection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Appends one RequestHistory row for this terminal. Returns true only when the insert
        /// reports a row; an unknown terminal or any exception gives false, and NotifyChange runs
        /// only on true.
        /// </summary>
        public bool UpdateLastRequestTime(DateTime requestTime)
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    // Also sets this.TerminalId, which then becomes the foreign key of the history
                    // row.
                    TerminalId = GetVerifiedTerminalId(dbConnection);
                    bool result = false;
                    if (TerminalId != default(int))
                    {
                        var history = new RequestHistory { TerminalId = TerminalId, RequestTime = requestTime };
                        result = dbConnection.Insert(history) > 0;
                    }
                    if (result)
                        NotifyChange();
                    return result;
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                { dbConnection.Close(); }
            }
        }

        /// <summary>
        /// The device id, IP address and computer name must all match one stored row; the IP and
        /// name comparisons use the NOCASE collation. Returns 0 when there is no match. Throws only
        /// for a null connection.
        /// </summary>
        private int GetVerifiedTerminalId(SQLiteConnection dbConnection)
        {
            if (dbConnection == null)
            {
                throw new ArgumentNullException("dbConnection");
            }

            var verifiedTerminals = dbConnection.Table<Terminal>();
            var terminal = verifiedTerminals.FirstOrDefault(x => (x.DeviceIdentifier == this.DeviceIdentifier) &&
                                                                 (x.IPAddress == this.IPAddress) &&
                                                                 (x.ComputerName == this.ComputerName));
            if (terminal != null)
            {
                return terminal.TerminalId;
            }
            else
            {
                return default(int);
            }
        }

        /// <summary>
        /// Looks up by IP address only. When a row is found, it copies that row's DeviceIdentifier
        /// onto this instance. When nothing is found or an error occurs, it returns whatever
        /// DeviceIdentifier this instance already held.
        /// </summary>
        public string GetDeviceId()
        {
            try
            {
                using (var dbConnection = Database.DBConnection)
                {
                    var terminal = dbConnection.Table<Terminal>().FirstOrDefault(x => x.IPAddress == this.IPAddress);
                    if (terminal != null)
                    {
                        this.DeviceIdentifier = terminal.DeviceIdentifier;
                    }
                    dbConnection.Close();
                }
            }
            catch (SQLiteException) { }
            catch (Exception) { }
            return this.DeviceIdentifier;
        }

        /// <summary>
        /// Registers a new terminal, or takes over an existing row with the same DeviceIdentifier.
        /// A terminal whose IP is already registered is rejected. Returns null, not a Failure, when
        /// an exception occurs.
        /// </summary>
        public static FuncResult AddTerminal(Terminal terminalDevice, bool shouldAvoidHistory = false)
        {
            FuncResult result = new FuncResult();

            if (terminalDevice == null)
            {
                result.Failure(ConfigurationSettings.AppSettings["errorTerminalNull"]);
                return result;
            }
            else
            {
                // Reset so that Insert lets SQLite assign a new auto-increment id.
                terminalDevice.TerminalId = default(int);
            }

            #region Database operation start
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    dbConnection.BeginTransaction();
                    // This check runs inside the transaction, before the insert, so the Unique
                    // constraint on IPAddress is not the path that reports a duplicate.
                    if (dbConnection.Table<Terminal>().Any(x => x.IPAddress == terminalDevice.IPAddress))
                    {
                        result.Failure(ConfigurationSettings.AppSettings["errorIPRegistered"]);
                    }
                    else
                    {
                        int id;
                        var hospital = dbConnection.Table<Terminal>().FirstOrDefault(x => x.DeviceIdentifier == terminalDevice.DeviceIdentifier);
                        if (hospital == null)
                        {
                            // Insert and Update return the number of rows affected, so id holds a
                            // row count rather than a key. The history insert below reads
                            // terminalDevice.TerminalId after Insert has run.
                            id = dbConnection.Insert(terminalDevice);
                        }
                        else
                        {
                            // Keeping the stored id makes the Update overwrite that row, replacing
                            // its IP address and computer name.
                            terminalDevice.TerminalId = hospital.TerminalId;
                            id = dbConnection.Update(terminalDevice);
                        }
                        if (id > 0)
                        {
                            // The row is saved either way; only the history entry can be skipped.
                            if (!shouldAvoidHistory)
                            {
                                dbConnection.Insert(new RequestHistory { TerminalId = terminalDevice.TerminalId, RequestTime = terminalDevice.LastRequestTime });
                            }
                            result.Success();
                        }
                        else
                        {
                            result.Failure("Terminal insertion failed.");
                        }
                    }
                    // The commit also runs after the rejected-IP and failed-insert branches, where
                    // nothing was written. NotifyChange therefore fires in those cases too.
                    dbConnection.Commit();
                    NotifyChange();
                }
                catch (SQLiteException)
                {
                    dbConnection.Rollback();
                    return null;
                }
                catch (Exception) { dbConnection.Rollback(); return null; }
                finally { dbConnection.Close(); }
            }
            #endregion
            return result;
        }

        /// <summary>
        /// Returns null for an unknown device. Otherwise returns true when the data was never
        /// downloaded or was last downloaded before the server update. Example: a download on the
        /// 1st and a server update on the 3rd gives true, and so does a null DataLastDownloaded.
        /// </summary>
        public static bool? IsUpdateRequired(string deviceId, DateTime dataUpdateOnServerDate)
        {
            try
            {
                using (var dbConnection = Database.DBConnection)
                {
                    try
                    {
                        // Find with a predicate returns the first matching row, or null when none
                        // exists.
                        var hospital = dbConnection.Find<Terminal>(x => x.DeviceIdentifier == deviceId);
                        return hospital == null ? (bool?)null : hospital.DataLastDownloaded == null || hospital.DataLastDownloaded < dataUpdateOnServerDate;
                    }
                    catch (SQLiteException) { return null; }
                    catch (Exception) { return null; }
                    finally { dbConnection.Close(); }
                }
            }
            catch
            {
                // Exceptions from getting the connection are replaced by AppException; errors
                // inside the query already return null above.
                throw new AppException();
            }
        }

        /// <summary>
        /// Returns the number of Terminal rows, or null when the query throws.
        /// </summary>
        public static int? GetCountofTerminals()
        {
            int? result = 0;

            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    result = dbConnection.Table<Terminal>().Count();
                }
                catch (SQLiteException) { result = null; }
                catch (Exception) { result = null; }
                finally { dbConnection.Close(); }
            }

            return result;
        }

        /// <summary>
        /// The LEFT JOIN keeps terminals that have no history. Their MAX is NULL, and SQLite orders
        /// NULL as the smallest value, so these terminals come last under DESC. Returns null on any
        /// error.
        /// </summary>
        public static List<Terminal> GetAllTerminals()
        {
            var terminals = new List<Terminal>();
            try
            {
                using (var dbConnection = Database.DBConnection)
                {
                    var query = String.Format("SELECT T.*, MAX(H.RequestTime) AS LastRequestTime FROM {0} T LEFT JOIN {1} H ON T.TerminalId = H.TerminalId GROUP BY T.TerminalId ORDER BY LastRequestTime DESC", TableName, RequestHistory.TableName);
                    // The rows are read into TerminalDbViewmodel because Terminal.LastRequestTime
                    // is marked Ignore and would not receive the aliased column.
                    var terminalList = dbConnection.Query<TerminalDbViewmodel>(query);
                    if (terminalList != null)
                    {
                        foreach (var terminalDb in terminalList)
                        {
                            terminals.Add(new Terminal
                            {
                                TerminalId = terminalDb.TerminalId,
                                DeviceIdentifier = terminalDb.DeviceIdentifier,
                                IPAddress = terminalDb.IPAddress,
                                ComputerName = terminalDb.ComputerName,
                                DataLastDownloaded = terminalDb.DataLastDownloaded,
                                LastRequestTime = terminalDb.LastRequestTime,
                            });
                        }
                    }
                    dbConnection.Close();
                }
            }
            catch (SQLiteException)
            {
                terminals = null;
            }
            catch (Exception)
            {
                terminals = null;
            }
            return terminals;
        }

        /// <summary>
        /// All three fields must match, with NOCASE on IP address and computer name. Returns null
        /// both when no terminal matches and on error.
        /// </summary>
        public static Terminal GetTerminal(string deviceId, string ipAddress, string computerName)
        {
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    var terminal = dbConnection.Table<Terminal>().FirstOrDefault(x => x.DeviceIdentifier == deviceId && x.IPAddress == ipAddress && x.ComputerName == computerName);
                    return terminal;
                }
                catch (SQLiteException) { return null; }
                catch (Exception) { return null; }
                finally { dbConnection.Close(); }
            }
        }

        /// <summary>
        /// Removes every Terminal row but leaves the RequestHistory rows. Returns true on success
        /// and null on any error.
        /// </summary>
        public static bool? DeleteALL()
        {
            bool? result;
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    dbConnection.DeleteAll<Terminal>();
                    result = true;
                    NotifyChange();
                }
                catch (SQLiteException) { result = null; }
                catch (Exception) { result = null; }
            }
            return result;
        }

        /// <summary>
        /// Inside one transaction: when a row matches both IP address and device id, it keeps that
        /// row's id, adds a history row and updates the row. Otherwise it deletes every row sharing
        /// either value, together with their history, before inserting, so the Unique constraints
        /// on those columns cannot reject the new row.
        /// </summary>
        public static FuncResult AddOrUpdateTerminal(Terminal hospitalClient)
        {
            FuncResult result = new FuncResult();

            #region Database operation start
            using (var dbConnection = Database.DBConnection)
            {
                try
                {
                    dbConnection.BeginTransaction();
                    var existingHospital = dbConnection.Table<Terminal>().FirstOrDefault(x => x.IPAddress == hospitalClient.IPAddress && x.DeviceIdentifier == hospitalClient.DeviceIdentifier);

                    if (existingHospital != null)
                    {
                        hospitalClient.TerminalId = existingHospital.TerminalId;
                        dbConnection.Insert(new RequestHistory { TerminalId = hospitalClient.TerminalId, RequestTime = hospitalClient.LastRequestTime });
                        dbConnection.Update(hospitalClient);
                    }
                    else
                    {
                        // Example: a stored row (device X, IP 1) and an incoming terminal (device
                        // X, IP 2) fail the exact match above. The stored row matches here on
                        // device X, so it and its history are deleted, and the incoming terminal
                        // is inserted under a new id. This filter runs in memory, so IP matching
                        // is case-sensitive here.
                        var existingHospitals = dbConnection.Table<Terminal>().ToList().Where(x => x.IPAddress == hospitalClient.IPAddress || x.DeviceIdentifier == hospitalClient.DeviceIdentifier).ToList();
                        if (existingHospitals != null && existingHospitals.Count > 0)
                        {
                            existingHospitals.ForEach(x =>
                            {
                                dbConnection.Delete(x);

                                var history = dbConnection.Table<RequestHistory>().Where(y => y.TerminalId == x.TerminalId).ToList();
                                if (history != null && history.Count > 0)
                                {
                                    history.ForEach(z => { dbConnection.Delete(z); });
                                }
                            });
                        }

                        dbConnection.Insert(hospitalClient);
                        // Uses the TerminalId that the Insert on the previous line assigned to
                        // hospitalClient.
                        dbConnection.Insert(new RequestHistory { TerminalId = hospitalClient.TerminalId, RequestTime = hospitalClient.LastRequestTime });
                    }
                    dbConnection.Commit();
                    result.Success();
                    NotifyChange();
                }
                catch (SQLiteException)
                {
                    result.Failure("Database Error occured at Hospital Server");
                }
                catch (Exception)
                {
                    result.Failure("Error occured at Hospital Server");
                }
                finally
                {
                    // Rolls back only if Commit was not reached, undoing any partial deletes and
                    // inserts.
                    if (dbConnection.IsInTransaction)
                        dbConnection.Rollback();
                    dbConnection.Close();
                }
            }
            #endregion
            return result;
        }

        /// <summary>
        /// Sets DataLastDownloaded on the row whose IP address equals this instance's, matched in
        /// memory and case-sensitively. NotifyChange runs even when no row matched. Errors are
        /// ignored.
        /// </summary>
        public void UpdateDownloadDate(DateTime downloadTime)
        {
            try
            {
                using (var dbConnection = Database.DBConnection)
                {
                    var hospitals = dbConnection.Table<Terminal>().ToList();
                    var hospital = hospitals.FirstOrDefault(x => x.IPAddress == this.IPAddress);
                    if (hospital != null)
                    {
                        hospital.DataLastDownloaded = downloadTime;
                        dbConnection.Update(hospital);
                    }
                }
                NotifyChange();
            }
            catch (Exception) { }
        
        }

    }

    /// <summary>
    /// Receives rows from the GetAllTerminals query. Its property names must equal the selected
    /// column names, including the LastRequestTime alias.
    /// </summary>
    public class TerminalDbViewmodel
    {
        public int TerminalId { get; set; }
        public string DeviceIdentifier { get; set; }
        public string IPAddress { get; set; }
        public string ComputerName { get; set; }
        public DateTime? DataLastDownloaded { get; set; }
        public DateTime LastRequestTime { get; set; }
    }
}
