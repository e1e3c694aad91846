/*
 * Sets up the application's SQLite database. The static constructor fixes the database path before
 * any member is used, and DBConnection opens a new connection on every read, which the caller must
 * close. CreateDatabaseSync and ResetDatabase store a connection in the shared static field, and
 * CreateTables or ResetTables then use it, commit or roll back, and close it, so each pair must
 * run in that order. UpdateDatabase takes its own connection, replaces all server-supplied tables
 * in one transaction, and rebuilds CategoryInfo from the views that CreateTables defines. The
 * Async methods run the same work on started tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using System.Text;
using System.IO;
using System.Reflection;
using RegistryHelper;

namespace CynoTo.Desktop.DataAccess
{
    public class Database
    {

        public static string DBFileName
        {
            get
            {
                return "DesktopSQLite.db";
            }
        }
        public static string NotifierFileName
        {
            get { return "dbEdit_.bin"; }
        }

        /// <summary>
        /// Runs once, before the first use of any static member, so DbFilePath is set and its
        /// folder exists before DBConnection opens a file. The file itself is created by the first
        /// connection.
        /// </summary>
        static Database()
        {
            var AppFolder = GetPathForFile();
            Log.WriteLine(AppFolder, "App Folder Path from Database.cs");

            if (!Directory.Exists(AppFolder))
            {
                Log.WriteLine("Creating directory", AppFolder);
                Directory.CreateDirectory(AppFolder);
            }

            DbFilePath = Path.Combine(AppFolder, DBFileName);
        }

        /// <summary>
        /// The LocalServer process keeps its data under the install folder read from the registry,
        /// while every other process uses LocalApplicationData. Both then add a "CynoTo"
        /// subfolder.
        /// </summary>
        private static string GetPathForFile()
        {
            Log.WriteLine(AppDomain.CurrentDomain.FriendlyName, "App name in database.cs");

            string AppFolder;

            // FriendlyName is compared without regard to case, so any capitalisation of the server
            // executable name selects the registry path.
            if (String.Equals(AppDomain.CurrentDomain.FriendlyName, "CynoTo.Desktop.LocalServer.exe", StringComparison.OrdinalIgnoreCase))
            {
                var registry = new CynoToRegistry();
                AppFolder = registry.GetValue(CynoToRegistryKey.InstallFolder);
            }
            else
            {
                AppFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }

            return Path.Combine(AppFolder, "CynoTo");
        }

        /// <summary>
        /// Resolves a missing assembly from a manifest resource of this assembly whose name ends
        /// with "&lt;name&gt;.dll", and loads it from bytes. Returning null leaves the load to fail
        /// as it would without the handler.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var dllName = new AssemblyName(args.Name).Name + ".dll";
            var assy = Assembly.GetExecutingAssembly();
            var resourceName = assy.GetManifestResourceNames().FirstOrDefault(rn => rn.EndsWith(dllName));
            if (resourceName == null)
            {
                return null;
            }
            using (var stream = assy.GetManifestResourceStream(resourceName))
            {
                var block = new byte[stream.Length];
                stream.Read(block, 0, block.Length);
                return Assembly.Load(block);
            }


        }


        private static string _dbFilePath;
        /// <summary>
        /// Shared connection for CreateTables, ResetTables and the instance Reset and static Create
        /// helpers. It must be set, as CreateDatabaseSync and ResetDatabase do, before any of them
        /// runs.
        /// </summary>
        static SQLiteConnection dbConnection;
        static int _dataSubsetId = 0;
        static int _dataSetId = 0;
        /// <summary>
        /// Lazy cache of the selected data subset. While the cached value is 0, each get asks
        /// AppProfile.GetProfile(false). If the profile is missing or also holds 0, the getter
        /// keeps returning 0 and asks again next time. Setting 0, as UpdateDatabase does after a
        /// commit, forces a fresh read.
        /// </summary>
        public static int DataSubsetId
        {
            get
            {
                if (_dataSubsetId == 0)
                {
                    Console.WriteLine("Get profile from Database.GetDatasubsetId.");
                    var profile = AppProfile.GetProfile(false);
                    if (profile != null)
                        _dataSubsetId = profile.SelectedDataSubset;
                }
                return _dataSubsetId;
            }
            set { _dataSubsetId = value; }
        }

        public static int DataSetId
        {
            get { return _dataSetId; }
            set { _dataSetId = value; }
        }


        public static string DbFilePath
        {
            get { return _dbFilePath; }
            set { _dbFilePath = value; }
        }

        /// <summary>
        /// Each read opens a new connection that the caller owns and must close or dispose.
        /// ReadWrite with Create makes the file if it is missing, FullMutex serialises use across
        /// threads, and the last argument stores DateTime values as ticks. On Busy or Locked, the
        /// getter sleeps one second and calls itself again, repeating until the open succeeds or
        /// another error is thrown.
        /// </summary>
        public static SQLiteConnection DBConnection
        {
            get
            {
                try
                {
                    var conn = new SQLiteConnection(DbFilePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                    return conn;
                }
                catch (SQLiteException ex)
                {
                    if (ex.Result == SQLite3.Result.Busy || ex.Result == SQLite3.Result.Locked)
                    {
                        Thread.Sleep(new TimeSpan(0, 0, 1));
                        return DBConnection;
                    }
                    else
                        throw;
                }
                catch (Exception)
                {

                    throw;
                }
            }
        }


        /// <summary>
        /// Runs CreateDatabaseSync on a started task; an exception from it surfaces when the task
        /// is awaited or observed.
        /// </summary>
        public static Task CreateDatabase()
        {
            Task task = new Task(() =>
            {
                CreateDatabaseSync();
            });
            task.Start();
            return task;
        }

        public static Task ResetDatabaseAsync()
        {
            Task task = new Task(() =>
            {
                ResetDatabase();
            });
            task.Start();
            return task;
        }

        /// <summary>
        /// UpdateDatabase reports failures through FuncResult rather than exceptions, so this task
        /// normally completes with a result even after a rollback.
        /// </summary>
        public static Task<FuncResult> UpdateDatabaseAsync(DataUpdateModel responseModel)
        {
            Task<FuncResult> task = new Task<FuncResult>(() =>
            {
                return UpdateDatabase(responseModel);
            });
            task.Start();
            return task;
        }

        public static void CreateDatabaseSync()
        {
            dbConnection = DBConnection;
            CreateTables();

        }

        /// <summary>
        /// This sets the shared static connection, and ResetTables closes it, after committing or
        /// rolling back.
        /// </summary>
        public static void ResetDatabase(bool deleteDataTablesOnly = false)
        {
            dbConnection = DBConnection;
            ResetTables(deleteDataTablesOnly);
        }
        /// <summary>
        /// Replaces every server-supplied table with the response's lists in one transaction, and
        /// keeps AppProfile as a single row updated from the response. Any exception inside the try
        /// rolls everything back and becomes a failed FuncResult carrying its message. Only opening
        /// the connection or beginning the transaction can throw to the caller.
        /// </summary>
        public static FuncResult UpdateDatabase(DataUpdateModel responseModel)
        {
            using (var dbConnection = DBConnection)
            {
                List<Item> items = responseModel.Items;
                List<Category> categories = responseModel.Categories;
                List<ItemPrice> prices = responseModel.ItemPrices;
                List<BrandGeneric> brandGenerics = responseModel.BrandGenerics;
                List<ItemCategory> itemCategories = responseModel.ItemCategories;
                List<Prescription> prescriptions = responseModel.Prescriptions;
                List<InteractionMaster> interactionMasters = responseModel.InteractionMasters;
                List<InteractionDetail> interactionDetails = responseModel.InteractionDetails;
                List<PrescriptionType> prescriptionTypes = responseModel.PrescriptionTypes;
                List<DataSubset> dataSubsets = responseModel.DataSubsets;
                List<AdBrand> adBrands = responseModel.AdBrands;
                FuncResult result = new FuncResult();

                dbConnection.BeginTransaction();
                try
                {
                    // Tables are emptied first, CategoryInfo included, so the rebuild at the end
                    // starts from nothing.
                    dbConnection.DeleteAll<Category>();
                    dbConnection.DeleteAll<BrandGeneric>();
                    dbConnection.DeleteAll<InteractionMaster>();
                    dbConnection.DeleteAll<InteractionDetail>();
                    dbConnection.DeleteAll<Item>();
                    dbConnection.DeleteAll<ItemCategory>();
                    dbConnection.DeleteAll<ItemPrice>();
                    dbConnection.DeleteAll<Prescription>();
                    dbConnection.DeleteAll<PrescriptionType>();
                    dbConnection.DeleteAll<DataSubset>();
                    dbConnection.DeleteAll<CategoryInfo>();
                    dbConnection.DeleteAll<AdBrand>();

                    dbConnection.InsertAll(categories);
                    dbConnection.InsertAll(interactionMasters);
                    dbConnection.InsertAll(interactionDetails);
                    dbConnection.InsertAll(items);
                    // Prices are inserted one row per call; inside the open transaction they still
                    // commit together with the rest.
                    foreach (var price in prices)
                    {
                        dbConnection.Insert(price);
                    }
                    dbConnection.InsertAll(itemCategories);
                    dbConnection.InsertAll(prescriptions);
                    dbConnection.InsertAll(prescriptionTypes);
                    dbConnection.InsertAll(dataSubsets);
                    dbConnection.InsertAll(brandGenerics);
                    dbConnection.InsertAll(adBrands);

                    // The first existing profile row is reused, so any of its fields that the
                    // response does not supply survive the replace. A new profile is made only
                    // when the table is empty.
                    var profile = dbConnection.Table<AppProfile>().FirstOrDefault();
                    if (profile == null)
                    {
                        profile = new AppProfile();
                    }
                    profile.StartupMessage = responseModel.Message;
                    profile.InteractionAdditionalInfo = responseModel.InteractionAdditionalInfo;
                    profile.SubscriptionMessage = responseModel.FreeDataMessage;
                    profile.UpdateCheckInterval = responseModel.UpdateCheckInterval;
                    profile.MinAppVersion = responseModel.MinAppVersion;
                    AppProfile.ResetProfile(true);
                    dbConnection.DeleteAll<AppProfile>(); // delete the profile rows and replace them with the one updated from the response
                    dbConnection.Insert(profile);

                    // Must follow the inserts above, because the views it reads are built from the
                    // new Item, ItemPrice, Category and BrandGeneric rows. It must also come
                    // before Commit, so that it shares the transaction.
                    CategoryInfo.UpdateAllRecords(dbConnection);

                    responseModel = null;
                    dbConnection.Commit();

                    result.Success();
                    // Clears the cached subset id only after a successful commit, so the next read
                    // reloads it from the new profile.
                    DataSubsetId = 0;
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
                return result;
            }

        }



        /// <summary>
        /// Builds the schema on the shared connection in one transaction. sqlite-net's CreateTable
        /// creates each mapped table if it is missing, and each view is created only when absent,
        /// so an existing view keeps its old definition. On success it commits and closes; on
        /// failure it rolls back, closes and rethrows.
        /// </summary>
        static bool CreateTables()
        {
            dbConnection.BeginTransaction();

            try
            {
                dbConnection.CreateTable<Category>();
                dbConnection.CreateTable<BrandGeneric>();
                dbConnection.CreateTable<InteractionMaster>();
                dbConnection.CreateTable<InteractionDetail>();
                dbConnection.CreateTable<State>();
                dbConnection.CreateTable<AppProfile>();
                dbConnection.CreateTable<AdBrand>();
                dbConnection.CreateTable<Item>();
                dbConnection.CreateTable<ItemCategory>();
                dbConnection.CreateTable<ItemPrice>();
                dbConnection.CreateTable<Prescription>();
                dbConnection.CreateTable<PrescriptionType>();
                dbConnection.CreateTable<DataSubset>();
                dbConnection.CreateTable<CategoryInfo>();
                dbConnection.CreateTable<Terminal>();
                dbConnection.CreateTable<RequestHistory>();
                dbConnection.CreateTable<Token>();
                dbConnection.CreateTable<Bookmark>();
                dbConnection.CreateTable<BookmarkDetail>();
                // Interaction pairs two detail rows of the same master that have different
                // generics, the first in group 1 and the second in the other group, then appends
                // the master's columns. Each qualifying pair yields one row, with FirstGeneric
                // taken from group 1.
                var sqlQuery = string.Format(@"CREATE VIEW IF NOT EXISTS 'Interaction' AS SELECT interact.FirstGeneric AS FirstGeneric, interact.SecondGeneric AS SecondGeneric, {0}.* FROM ( SELECT det1.GenericID AS FirstGeneric, det2.GenericID AS SecondGeneric, det1.{0}Id FROM {1} det1, {1} det2 WHERE det1.GenericId <> det2.GenericId AND det1.InteractionGroup = 1 AND det1.{0}Id = det2.{0}Id AND det1.InteractionGroup <> det2.InteractionGroup ) AS interact JOIN {0} ON {0}.{0}Id = interact.{0}Id;", InteractionMaster.TableName, InteractionDetail.TableName);
                dbConnection.Execute(sqlQuery);


                // Brand lists each brand, company and data subset that has a price, and
                // GenericCount counts the BrandGeneric rows for that brand and subset. The LEFT
                // JOIN yields 0 for a brand with none. Its columns follow CategoryInfo, so
                // UpdateAllRecords can read it as that type.
                sqlQuery = String.Format(@"CREATE VIEW IF NOT EXISTS Brand AS SELECT B.*, COUNT(BrandGeneric.GenericId) AS GenericCount FROM(SELECT DISTINCT ItemPrice.DataSubsetId AS DataSubsetId , Category.CategoryId AS CategoryId, Category.CategoryName AS CategoryName, Item.CompanyId AS CompanyId , ItemCategory.* FROM ItemPrice JOIN Item ON ItemPrice.ItemId = Item.ItemId JOIN ItemCategory ON Item.ItemCategoryId = ItemCategory.ItemCategoryId JOIN Category ON Category.CategoryId = Item.BrandId group by Category.CategoryId, Item.CompanyId, DataSubsetId) AS B LEFT JOIN BrandGeneric ON BrandGeneric.BrandId = CategoryId AND BrandGeneric.DataSubsetId = B.DataSubsetId GROUP BY B.CategoryId, B.CompanyId, B.DataSubsetId");
                dbConnection.Execute(sqlQuery);

                sqlQuery = string.Format(@"DROP VIEW IF EXISTS Searchables;");
                dbConnection.Execute(sqlQuery);

                // GetSearchables returns each category tied to a priced item as its content,
                // therapeutic class, company or linked generic, once per data subset, with the
                // per-brand columns set to 0.
                sqlQuery = String.Format(@"CREATE VIEW IF NOT EXISTS GetSearchables AS SELECT DISTINCT {0}.DataSubsetId, Cat.*, 0 AS CompanyId, 0 AS {2}Id, 0 AS ContentId, 0 AS TherapeuticId, 0 AS DrugCategoryId, 0 as GenericCount FROM {0} JOIN {1} ON {0}.{1}Id = {1}.{1}Id JOIN {2} ON {2}.{2}Id = {1}.{2}Id LEFT JOIN {4} ON {4}.BrandId = {2}.ContentId AND {4}.DataSubsetId = {0}.DataSubsetId JOIN {3} AS Cat ON Cat.{3}Id = {2}.ContentId OR Cat.{3}Id = {2}.TherapeuticId OR Cat.{3}Id = {1}.CompanyId OR Cat.{3}Id = {4}.GenericId;", ItemPrice.TableName, Item.TableName, ItemCategory.TableName, Category.TableName, BrandGeneric.TableName);
                dbConnection.Execute(sqlQuery);

                // GenericMiscellaneous adds every Category row with an id from 3000000 to 4999999,
                // whether or not it has prices, marked with -1 in DataSubsetId and the other
                // numeric columns.
                sqlQuery = string.Format(@"CREATE VIEW IF NOT EXISTS GenericMiscellaneous AS SELECT  -1 AS DataSubsetId, Category.*, -1 AS CompanyId, -1 AS ItemCategoryId, -1 AS ContentId, -1 AS TherapeuticId, -1 AS DrugCategoryId, -1 AS GenericCount FROM Category WHERE (Category.CategoryId BETWEEN 3000000 AND 3999999) OR (Category.CategoryId BETWEEN 4000000 AND 4999999)", ItemPrice.TableName, Item.TableName, ItemCategory.TableName, Category.TableName, Category.TableName, Category.TableName, Category.TableName);
                dbConnection.Execute(sqlQuery);

                // TheraBrands links each therapeutic category to the priced brands under it, per
                // data subset.
                sqlQuery = string.Format(@"CREATE VIEW IF NOT EXISTS TheraBrands AS select distinct therapeutic.CategoryId AS 'TherapeuticId' ,brand.CategoryId AS 'BrandId', brand.CategoryName AS 'BrandName' ,ItemPrice.DataSubsetId from Category AS therapeutic join ItemCategory on ItemCategory.TherapeuticId = therapeutic.CategoryId join Item on Item.ItemCategoryId = ItemCategory.ItemCategoryId join ItemPrice on ItemPrice.ItemId = Item.ItemId join Category as brand on brand.CategoryId = Item.BrandId;");
                dbConnection.Execute(sqlQuery);

                // Price joins items with their retail prices. The LEFT JOIN keeps a price whose
                // data subset row is missing, leaving its currency and DataSubsetId null.
                sqlQuery = string.Format(@"CREATE VIEW IF NOT EXISTS Price AS SELECT Item.BrandExtension, Item.DosageForm, Item.DosageFormExtension, Item.Strength, Item.PackSize, Item.ItemId, Item.BrandId, Item.CompanyId ,ItemPrice.RetailPrice ,DataSubset.DataSubsetCurrency, DataSubset.DataSubsetId FROM Item JOIN ItemPrice ON Item.ItemId = ItemPrice.ItemId LEFT JOIN DataSubset ON DataSubset.DataSubsetId = ItemPrice.DataSubsetId;");
                dbConnection.Execute(sqlQuery);

                dbConnection.Commit();
                dbConnection.Close();
                return true;
            }
            catch (SQLiteException e)
            {
                dbConnection.Rollback();
                dbConnection.Close();
                throw;
            }
            catch (Exception e)
            {
                dbConnection.Rollback();
                dbConnection.Close();
                throw;
            }
        }

        /// <summary>
        /// Empties the data tables in one transaction on the shared connection. AppProfile, Token,
        /// Bookmark and BookmarkDetail are kept, and Terminal and RequestHistory are cleared only
        /// when deleteDataTablesOnly is false. On success it commits and closes; on failure it
        /// rolls back, closes and rethrows.
        /// </summary>
        static void ResetTables(bool deleteDataTablesOnly)
        {
            dbConnection.BeginTransaction();

            try
            {
                dbConnection.DeleteAll<Item>();
                dbConnection.DeleteAll<State>();
                //cannot delete app profile because we cannot recover local terminalid
                dbConnection.DeleteAll<AdBrand>();
                dbConnection.DeleteAll<Category>();
                dbConnection.DeleteAll<ItemPrice>();
                dbConnection.DeleteAll<DataSubset>();
                dbConnection.DeleteAll<CategoryInfo>();
                dbConnection.DeleteAll<BrandGeneric>();
                dbConnection.DeleteAll<Prescription>();
                dbConnection.DeleteAll<ItemCategory>();
                dbConnection.DeleteAll<PrescriptionType>();
                dbConnection.DeleteAll<InteractionMaster>();
                dbConnection.DeleteAll<InteractionDetail>();

                if (!deleteDataTablesOnly)
                {
                    dbConnection.DeleteAll<Terminal>();
                    dbConnection.DeleteAll<RequestHistory>();
                }

                dbConnection.Commit();
                dbConnection.Close();

                return;
            }
            catch (SQLiteException e)
            {
                dbConnection.Rollback();
                dbConnection.Close();
                throw;
            }
            catch (Exception e)
            {
                dbConnection.Rollback();
                dbConnection.Close();
                throw;
            }
        }

        /// <summary>
        /// Takes the Severity text of the InteractionMaster row with the highest id. Text longer
        /// than 24 characters is cut to its first 24, read as Base64 and returned as UTF-8 text; 24
        /// Base64 characters give 18 bytes. Shorter text, or null, is returned as stored, and an
        /// empty table gives an empty string.
        /// </summary>
        public static string GetSeed()
        {
            var Seed = "";

            using (var dbConnection = DBConnection)
            {
                try
                {
                    var drugCatg = dbConnection.Table<InteractionMaster>().OrderByDescending(x => x.InteractionMasterId).FirstOrDefault();

                    if (drugCatg == null)
                    {
                        dbConnection.Close();
                        return Seed;
                    }

                    Seed = drugCatg.Severity;
                    if (Seed != null && Seed.Length > 24)
                    {
                        Seed = Seed.Substring(0, 24);
                        byte[] date = Convert.FromBase64String(Seed);
                        Seed = Encoding.UTF8.GetString(date, 0, date.Length);
                    }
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
            }


            return Seed;
        }

        /// <summary>
        /// These three instance helpers delete from the shared connection without a transaction or
        /// a close. The caller must set that connection first and manage it afterwards.
        /// </summary>
        void ResetDrugInteractDetail()
        {
            try
            {
                dbConnection.DeleteAll<InteractionDetail>();

            }
            catch (SQLiteException e)
            {
                throw;
            }
            catch (Exception e)
            {
                throw;
            }



        }

        void ResetInteractionMaster()
        {
            try
            {
                dbConnection.DeleteAll<InteractionMaster>();

            }
            catch (SQLiteException e)
            {
                throw;
            }
            catch (Exception e)
            {
                throw;
            }



        }

        void ResetCategory()
        {
            try
            {
                dbConnection.DeleteAll<Category>();

            }
            catch (SQLiteException e)
            {
                throw;
            }
            catch (Exception e)
            {
                throw;
            }



        }

        /// <summary>
        /// The Create helpers issue hand-written CREATE TABLE IF NOT EXISTS statements on the
        /// shared connection, with backtick-quoted names and tab separators, so an existing table
        /// is left unchanged.
        /// </summary>
        static void CreateCategory()
        {
            string cat = Category.TableName;
            try
            {
                string sqlQuery = string.Format(
                    "CREATE TABLE IF NOT EXISTS `{0}` (`{0}ID`\tINTEGER PRIMARY KEY AUTOINCREMENT,`{0}Name`\tTEXT,`{0}Type`\tTEXT,`GenericId`\tINTEGER,FOREIGN KEY(`GenericId`) REFERENCES {0}({0}ID));", cat);

                SQLiteCommand command = dbConnection.CreateCommand(sqlQuery, new object[0]);
                command.ExecuteNonQuery();

            }
            catch (SQLiteException e)
            {
                throw;

            }
            catch (Exception e)
            {
                throw;
            }
        }

        static void CreateInteractionMaster()
        {
            string cat = InteractionMaster.TableName;
            try
            {
                string sqlQuery = string.Format(
                    "CREATE TABLE IF NOT EXISTS `{0}` (`{0}ID`\tINTEGER PRIMARY KEY AUTOINCREMENT,`Severity`\tTEXT,`Effects`\tTEXT,`Mechanism`\tTEXT,`Management`\tTEXT);", cat);

                SQLiteCommand command = dbConnection.CreateCommand(sqlQuery, new object[0]);
                command.ExecuteNonQuery();

            }
            catch (SQLiteException e)
            {
                throw;

            }
            catch (Exception e)
            {
                throw;
            }
        }


        /// <summary>
        /// GenericId references the Category table and the master id column references
        /// InteractionMaster, both as foreign keys.
        /// </summary>
        static void CreateDrugInteractDetail()
        {
            string cat = InteractionDetail.TableName;
            try
            {
                string sqlQuery = string.Format(
                    "CREATE TABLE IF NOT EXISTS `{0}` (`GenericId`\tINTEGER,`{2}ID`\tINTEGER,`Type`\tINTEGER,FOREIGN KEY(`GenericId`) REFERENCES {1}(GenericId),FOREIGN KEY(`{2}ID`) REFERENCES {2}({2}ID));", cat, Category.TableName, InteractionMaster.TableName);

                SQLiteCommand command = dbConnection.CreateCommand(sqlQuery, new object[0]);
                command.ExecuteNonQuery();

            }
            catch (SQLiteException e)
            {
                throw;

            }
            catch (Exception e)
            {
                throw;
            }
        }
    }
}
