/*
 * Stores the app's settings row (server address, user identity, selected dataset and subset,
 * messages and update settings) and keeps a static cached copy of it. GetProfile serves the cache
 * and reloads from the database when forced or when the cache is missing or has no GUID.
 * UpdateProfile replaces the stored row inside a transaction and then refreshes both the cache and
 * Database.DataSubsetId. Busy or locked database errors are retried after a one-second pause by
 * calling the same method again, while other errors are rethrown after closing the connection.
 */
using System;
using System.Linq;

namespace CynoTo.Desktop.DataAccess
{
    using SQLite;

    [SQLite.Table("AppProfile")]
    public class AppProfile
    {
        public string ServerRootUrl { get; set; }

        public string ServerAuthenCode { get; set; }

        public string GUID { get; set; }

        public string Email { get; set; }

        public bool IsDataExist { get; set; }

        public string PhoneNumber { get; set; }

        /// <summary>
        /// Holds the user prefenreed dataset Id
        /// </summary>
        public int SelectedDataset { get; set; }

        /// <summary>
        ///Refresh Time of Software Data. 
        /// </summary>
        public DateTime SoftwareId { get; set; }

        /// <summary>
        /// Copied into Database.DataSubsetId whenever the profile is saved through UpdateProfile,
        /// so it decides which subset the other lookups filter on.
        /// </summary>
        public int SelectedDataSubset { get; set; }

        /// <summary>
        /// BUSINESS LOGIC MEANING: NOT A DATETIME FIELD.
        /// This recently used to hold datetime of encrypted file, 
        /// But now the meaning of this field is version number.
        /// </summary>
        public DateTime EncryptionId { get; set; }

        /// <summary>
        /// Is used to hold date time of the last encrpted file, 
        /// and then was used to hold the value of encryption key, and 
        /// now it is not in use because of failure of encryption.
        /// </summary>
        public DateTime EncryptionKey { get; set; }

        public int MinAppVersion { get; set; }
        public string StartupMessage { get; set; }
        public int UpdateCheckInterval { get; set; }
        public string SubscriptionMessage { get; set; }
        public string InteractionAdditionalInfo { get; set; }
        public DateTime LastRequestTimeLogged { get; set; }
        public bool IsLastRequestTimeLogged { get; set; }
        public bool IsVerificationSent { get; set; }
        public int AvailableRegistrations { get; set; }
        public int AvailableUnregistrations { get; set; }
        /// <summary>
        /// Shared cache of the last loaded or saved profile; null until first loaded and set back
        /// to null by ResetProfile.
        /// </summary>
        private static AppProfile profile;

        public static AppProfile GetProfile(bool isForced = false)
        {
            // A cached profile without a GUID is treated as not loaded, so it is read again on
            // every call until a GUID is stored.
            if (isForced || profile == null || string.IsNullOrEmpty(profile.GUID))
            {
                using (SQLite.SQLiteConnection dbase = Database.DBConnection)
                {
                    try
                    {
                        var profList = dbase.Table<AppProfile>().ToList();
                        // An empty table gives a default profile with an empty Email and zero
                        // dataset and subset; it is cached but not written to the database.
                        if (profList == null || profList.Count < 1)
                        {
                            profile = new AppProfile() { Email = "", IsDataExist = false, SelectedDataSubset = 0, SelectedDataset = 0 };
                        }
                        else
                        { 
                           profile = profList.FirstOrDefault();
                        }
                        dbase.Close();
                        
                    }
                    catch (SQLiteException exc)
                    {
                        if (exc.Result == SQLite3.Result.Busy || exc.Result == SQLite3.Result.Locked)
                        {
                            dbase.Close();
                            System.Threading.Thread.Sleep(new TimeSpan(0, 0, 1));
                            Console.WriteLine("Get profile from DAL -> GetProfile: " + exc.Message);
                            // The retry is recursive with the same arguments, so it repeats once
                            // per second for as long as the database stays busy or locked.
                            return GetProfile(isForced);
                        }
                        else
                        {
                            dbase.Close();
                            throw;
                        }

                    }
                    catch (Exception)
                    {
                        dbase.Close();
                        throw;
                    }
                }
            }

            return profile;
        }

        public static void UpdateProfile(AppProfile newProfile, bool isMultiThreadPossible = true)
        {
            if (newProfile != null)
            {
                using (SQLite.SQLiteConnection dbase = Database.DBConnection)
                {
                    try
                    {
                        Console.WriteLine("Get profile from Update Profile.");
                        // Forces a fresh read so the static profile below holds the stored values
                        // used to fill the gaps in newProfile. If no row is stored, that is the
                        // default profile, whose null PhoneNumber becomes an empty string.
                        AppProfile.GetProfile(true);
                        if (newProfile.PhoneNumber == null || newProfile.PhoneNumber == "")
                        {
                            newProfile.PhoneNumber = profile.PhoneNumber == null ? "" : profile.PhoneNumber;
                        }
                        if (string.IsNullOrWhiteSpace(newProfile.ServerAuthenCode))
                        {
                            newProfile.ServerAuthenCode = profile.ServerAuthenCode;
                        }

                        // Deleting every row before inserting leaves the table with exactly one
                        // profile after commit, and the rollback in the handlers below undoes the
                        // delete if the insert fails.
                        dbase.BeginTransaction();
                        dbase.DeleteAll<AppProfile>();
                        dbase.Insert(newProfile);
                        dbase.Commit();
                        dbase.Close();
                    }
                    catch (SQLiteException exc)
                    {
                        // Rolls back before deciding whether to retry, so a retried call starts
                        // again from the previously stored profile.
                        dbase.Rollback();
                        if (exc.Result == SQLite3.Result.Busy || exc.Result == SQLite3.Result.Locked)
                        {
                            dbase.Close();
                            System.Threading.Thread.Sleep(new TimeSpan(0, 0, 1));
                            UpdateProfile(newProfile, isMultiThreadPossible);
                            return;
                        }
                        else
                        {
                            dbase.Close();
                            throw;
                        }

                    }
                    catch (Exception)
                    {
                        dbase.Rollback();
                        dbase.Close();
                        throw;
                    }
                }
                // Reached only after a successful commit; the retry path returns above because the
                // recursive call sets these itself.
                profile = newProfile;

                Database.DataSubsetId = newProfile.SelectedDataSubset;
            }
        }

        private static void DeleteAll()
        {
            using (SQLite.SQLiteConnection dbase = Database.DBConnection)
            {
                try
                {
                    dbase.DeleteAll<AppProfile>();
                    dbase.Close();
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Reset user profile in case of updating the app.
        /// </summary>
        public static void ResetProfile(bool shouldAvoidHardReset = false)
        {
            using (SQLite.SQLiteConnection dbase = Database.DBConnection)
            {
                try
                {
                    // With shouldAvoidHardReset the stored row is kept and only the cache is
                    // cleared, so the next GetProfile reads it back from the database.
                    if (!shouldAvoidHardReset)
                    {
                        dbase.DeleteAll<AppProfile>();
                    }
                    dbase.Close();
                }
                catch (SQLiteException)
                {
                    dbase.Close();
                    throw;
                }
                catch (Exception)
                {
                    dbase.Close();
                    throw;
                }

                profile = null;
            }
        }
    }
}
