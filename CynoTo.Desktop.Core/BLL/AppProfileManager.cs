/*
 * Keeps the desktop client's profile as process-wide static state and moves it to and from a
 * stored AppProfile record. The static constructor creates the local app-data folder and reads the
 * application id and version from config. GetProfile then fills the properties from storage, and
 * SetProfile writes every persisted property back as one record. Setters such as
 * UpdateRequestTime, SetDefaultDataSubset and ResetData change properties and then call
 * SetProfile, which needs a non-null ServerRootUrl. The subset list is cached lazily, and a device
 * id is built on a background task by hashing WMI hardware queries.
 */
using System;
using System.Collections.Generic;
using CynoTo.Desktop.BLL.Security;
using CynoTo.Desktop.DataAccess;
// ReSharper disable SpecifyACultureInStringConversionExplicitly

using System.IO;
using System.Management;
using System.Text;
using System.Security.Cryptography;
using CynoTo.WebApiModels.JsonDataModel;
using System.Configuration;
using RegistryHelper;
using System.Threading.Tasks;

namespace CynoTo.Desktop.BLL
{
	public class AppProfileManager
	{
		/// <summary>
		/// Cache behind AllSubsets. When it is null or empty, the next read reloads it from
		/// DataSubset.GetAll.
		/// </summary>
		static List<DataSetModel> _allSubsets=null;
		/// <summary>
		/// Runs once, before the first use of any member. If applicationId or applicationVersion is
		/// missing, GetConfig returns an empty string and Int32.Parse throws. That surfaces as a
		/// TypeInitializationException on every later access to this class.
		/// </summary>
		static AppProfileManager()
		{
			// Creates the CynoTo folder under local app data if it is absent, so the two .gz paths
			// below point into an existing folder at startup.
			AppFolderPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CynoTo");
			if (!Directory.Exists(AppFolderPath))
			{
				Directory.CreateDirectory(AppFolderPath);
			}
			JsonZipFilePath = Path.Combine(AppFolderPath, "pgData.gz");
			ImageZipFilePath = Path.Combine(AppFolderPath, "pgImages.gz");

            ApplicationId = Int32.Parse(CynoToConfig.GetConfig(DataAccess.ConfigTitle.applicationId));
            ApplicationVersion = Int32.Parse(CynoToConfig.GetConfig(DataAccess.ConfigTitle.applicationVersion));

		}

        public static int ApplicationId { get; private set; }

        public static int ApplicationVersion { get; private set; }

        public static int MinAppVersion { get; set; }
		public static Uri ServerRootUrl { get; set; }

		public static string DBFileName { get { return Database.DBFileName; } }
		
		public static string AppFolderPath { get; private set; }

        public static string ImageZipFilePath { get; private set; }
		
		public static string JsonZipFilePath { get; private set; }
		
		public static string ResetMessage { get; set; }
		
		public static string StartupMessage { get; set; }
        public static string SubscriptionMessage { get; set; }

        public static int UpdateCheckInterval { get; set; }

		public static Guid Guid { get; set; }

		public static string Email { get; set; }
		
		public static string PhoneNumber { get; set; }
		
		public static string ServerAuthCode { get; set; }

        public static string DeviceId { get; private set; }
        public static string DeviceInfo { get; private set; }

		public static bool IsDataExist { get; set; }

		public static bool IsLastRequestTimeLogged { get; set; }

		public static DateTime LastRequestTimeLogged { get; set; }

        public static DateTime LastDataDownloadDate { get; set; }

        public static DateTime LastDataUpdateCheckDate { get; set; }

        public static DateTime SubscriptionExpiryDate { get; set; }

        public static bool IsVerificationSent { get; set; }
        public static string InteractionAdditionalInfo { get; set; }
		
		public static int SelectedDatasetId { get; set; }
		
		public static int SelectedDataSubsetId { get; set; }
		
		public static int AvailableRegistrations { get; set; }

        public static int AvailableUnregistrations { get; set; }

        /// <summary>
        /// True when ServerRootUrl, as Uri.ToString renders it, differs from the configured
        /// serverRootUrl string. The comparison is exact, so a configured bare host written without
        /// the trailing slash that Uri adds counts as different. It throws when ServerRootUrl is
        /// null.
        /// </summary>
        public static bool IsFormularyTerminal { get { return ServerRootUrl.ToString() != CynoToConfig.GetConfig(DataAccess.ConfigTitle.serverRootUrl); } }

	
		/// <summary>
		/// Read straight from appSettings, so it is null when the key is absent, unlike values read
		/// through CynoToConfig.GetConfig.
		/// </summary>
		public static string FormularyUrl { get { return ConfigurationManager.AppSettings.Get("formularyUrl"); } }

       public static List<DataSetModel> FreeDataSets { get; set; }
		
		/// <summary>
		/// Returns the first subset in AllSubsets whose id matches SelectedDataSubsetId in its last
		/// four digits. For example, with SelectedDataSubsetId 20005, a subset with DataSetId 10005
		/// matches, since both give 5 modulo 10000. It returns null when nothing matches, and
		/// reading it may trigger the AllSubsets database load.
		/// </summary>
		public static DataSetModel SelectedDataSubset
		{
			get
            {
                foreach (var selectedDataSubset in AllSubsets)
                {
                    if (selectedDataSubset.DataSetId % 10000 == SelectedDataSubsetId % 10000)
                    {
                        return selectedDataSubset;
                    }
                }
				return null;
			}
		}

		public static List<DataSetModel> AllSubsets
		{
			get
			{
				// The cache is rebuilt when it is null or empty, so an empty table, or a null
				// result from GetAll, is queried again on every read. Only DataSubsetId and
				// DataSubsetName are copied. Assigning null, as the reset methods do, forces a
				// reload.
				if (_allSubsets == null || _allSubsets.Count<1)
				{
					var dbSubsets=DataSubset.GetAll();
					_allSubsets = new List<DataSetModel>();
				    if (dbSubsets != null)
				        dbSubsets.ForEach(x => _allSubsets.Add(new DataSetModel
				                                               {
				                                                   DataSetId = x.DataSubsetId,
				                                                   DataSetName = x.DataSubsetName
				                                               }));
				}
				return _allSubsets;
			}
			set { _allSubsets = value; }
		}
		
		public static ActionToPerform NextAction { get; set; }
        
        //Setter Functions
		public static void GetProfile(bool isForced=false)
		{
			// isForced is passed unchanged to the data layer, and every call overwrites all the
			// statics below.
			var profileManager = CynoTo.Desktop.DataAccess.AppProfile.GetProfile(isForced);
			
			// A stored null keeps the ServerRootUrl already in memory instead of clearing it, and
			// an unparseable string makes the Uri constructor throw.
			if (profileManager.ServerRootUrl != null) ServerRootUrl = new Uri(profileManager.ServerRootUrl);
		    var guid = Guid.Empty;
		    // On a missing or malformed stored GUID, TryParse sets guid to Guid.Empty without
		    // throwing.
		    Guid.TryParse(profileManager.GUID, out guid);
			Guid = guid;

			Email = profileManager.Email;
			PhoneNumber = profileManager.PhoneNumber;
			ServerAuthCode = profileManager.ServerAuthenCode;
			IsDataExist = profileManager.IsDataExist;
			IsLastRequestTimeLogged = profileManager.IsLastRequestTimeLogged;
            
            // The stored EncryptionId, SoftwareId and EncryptionKey fields carry these three
            // dates. SetProfile writes them back to the same fields, so both mappings must change
            // together.
            LastDataDownloadDate = profileManager.EncryptionId;
            LastDataUpdateCheckDate = profileManager.SoftwareId;
            SubscriptionExpiryDate = profileManager.EncryptionKey;
            
            LastRequestTimeLogged = profileManager.LastRequestTimeLogged;
            
			SelectedDataSubsetId = profileManager.SelectedDataSubset;
			
			SelectedDatasetId = profileManager.SelectedDataset;
		    AvailableRegistrations = profileManager.AvailableRegistrations;
		    AvailableUnregistrations = profileManager.AvailableUnregistrations;
		    
            StartupMessage = profileManager.StartupMessage;
            SubscriptionMessage = profileManager.SubscriptionMessage;
            
            UpdateCheckInterval = profileManager.UpdateCheckInterval;
            MinAppVersion = profileManager.MinAppVersion;
            IsVerificationSent = profileManager.IsVerificationSent;
            // Null or whitespace-only stored text becomes an empty string.
            InteractionAdditionalInfo = string.IsNullOrWhiteSpace(profileManager.InteractionAdditionalInfo) ? "" : profileManager.InteractionAdditionalInfo;

		}

		public static void SetProfile()
		{
		    // Builds a complete record from the current statics, so every persisted field is
		    // overwritten, even ones the caller did not change. ResetMessage, DeviceId,
		    // DeviceInfo, FreeDataSets, NextAction and WasUpdateAvailable are not in the record
		    // and live only in memory.
		    var pm = new DataAccess.AppProfile
		                 {
		                     ServerRootUrl = ServerRootUrl.ToString(),
		                     GUID = Guid.ToString(),
		                     Email = Email,
		                     ServerAuthenCode = ServerAuthCode,
		                     IsDataExist = IsDataExist,
		                     SelectedDataSubset = SelectedDataSubsetId,
		                     SelectedDataset = SelectedDatasetId,
		                     PhoneNumber = PhoneNumber,
		                     EncryptionId = LastDataDownloadDate,
		                     SoftwareId = LastDataUpdateCheckDate,
		                     EncryptionKey = SubscriptionExpiryDate,
		                     LastRequestTimeLogged = LastRequestTimeLogged,
		                     IsLastRequestTimeLogged = IsLastRequestTimeLogged,
		                     StartupMessage = StartupMessage,
		                     SubscriptionMessage = SubscriptionMessage,
		                     InteractionAdditionalInfo = InteractionAdditionalInfo,
		                     UpdateCheckInterval = UpdateCheckInterval,
		                     MinAppVersion = MinAppVersion,
		                     IsVerificationSent = IsVerificationSent,
		                     AvailableRegistrations = AvailableRegistrations,
		                     AvailableUnregistrations = AvailableUnregistrations

		                 };
		    DataAccess.AppProfile.UpdateProfile(pm, true);
		}

		/// <summary>
		/// A null requestTime does nothing. If the save fails, LastRequestTimeLoggedFailed clears
		/// the logged flag and saves again. The new time stays in memory and goes out with that
		/// second save, and an exception from the second save is not caught here.
		/// </summary>
		public static void UpdateRequestTime(DateTime? requestTime)
		{
			if (requestTime.HasValue)
			{
				try
				{
					LastRequestTimeLogged = requestTime.Value;
					IsLastRequestTimeLogged = true;
					SetProfile();
				}

				catch (System.Exception)
				{
					LastRequestTimeLoggedFailed();
				}
			}
		}

		/// <summary>
		/// Marks the last request time as not logged and persists it; any SetProfile exception
		/// reaches the caller.
		/// </summary>
		public static void LastRequestTimeLoggedFailed()
		{
            IsLastRequestTimeLogged = false;
			SetProfile();
		}

		#region Data Preference Update Functions
		
        public static void SetDefaultDataSubset(int selectedDataSubsetId)
		{
			// Ignores 0 and the already-selected id, so repeated calls with the same id do not
			// rewrite the profile.
			if (selectedDataSubsetId != 0 && selectedDataSubsetId != SelectedDataSubsetId)
			{
				SelectedDataSubsetId = selectedDataSubsetId;
				SetProfile();
			}
		}
		#endregion

		/// <summary>
		/// Starts GetDeviceId on the default task scheduler and returns the running task. DeviceId
		/// and DeviceInfo are set only once it finishes, so read them after awaiting it.
		/// </summary>
		public static Task GetDeviceIdAsync()
        {
            var getDeviceIdTask = new Task(() => GetDeviceId());
            getDeviceIdTask.Start();
            return getDeviceIdTask;
        }

        private static void GetDeviceId()
        {
            string deviceDetailsCombined = "";
            string cpuInfo = GetBIOSInfo();
            string hddInfo = GetBaseBoardInfo();
            string hddSerial = GetHDDInfo();
            string mac = GetProcessorInfo();
            // Proceeds only when the base board, disk or processor string has content; the BIOS
            // string alone does not count. The four strings are joined in call order with no
            // separators.
            if (!string.IsNullOrWhiteSpace(hddInfo) || !String.IsNullOrWhiteSpace(hddSerial) || !String.IsNullOrWhiteSpace(mac))
            {
                deviceDetailsCombined =
                    String.Format("{0}{1}{2}{3}", string.IsNullOrWhiteSpace(cpuInfo) ? "" : cpuInfo,
                                  string.IsNullOrWhiteSpace(hddInfo) ? "" : hddInfo,
                                  string.IsNullOrWhiteSpace(hddSerial) ? "" : hddSerial,
                                  string.IsNullOrWhiteSpace(mac) ? "" : mac);
                // DeviceId is the 16-byte MD5 digest passed through Encoding.UTF8.GetString rather
                // than formatted as hex, so changing either step changes every device id.
                var data = Encoding.UTF8.GetBytes(deviceDetailsCombined);
                var hashedData = MD5.Create().ComputeHash(data);
                var hashedString = Encoding.UTF8.GetString(hashedData);

                DeviceId = hashedString;
                // DeviceInfo keeps the readable joined text plus the ";OS version;runtime version"
                // suffix from GetOSInfo.
                deviceDetailsCombined += GetOSInfo();
                DeviceInfo = deviceDetailsCombined;
            }
            else
            {
                // DeviceInfo is left untouched here, so it keeps any value from an earlier run.
                DeviceId = null;
            }
        }

        /// <summary>
        /// Appends the Name and ProcessorId of each processor in the order WMI returns them. Any
        /// exception is swallowed, and the text collected so far is returned, which is empty if WMI
        /// cannot be queried.
        /// </summary>
        private static string GetProcessorInfo()
        {
            var info = string.Empty;
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor"))
                {
                    if (searcher != null)
                    {
                        var results = searcher.Get();
                        if (results != null)
                        {
                            foreach (var queryObj in results)
                            {
                                if (queryObj != null && queryObj.Properties != null)
                                {
                                    foreach (PropertyData pv in queryObj.Properties)
                                    {
                                        if (pv != null && pv.Value != null)
                                        {
                                            if (pv.Name == "Name" || pv.Name == "ProcessorId")
                                            {
                                                info += pv.Value.ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return info;
        }

        private static string GetHDDInfo()
        {
            var info = string.Empty;
            try
            {
                // Reads only drives whose MediaType is fixed hard disk media, appending Model,
                // PNPDeviceID and SerialNumber for each one.
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive WHERE MediaType = 'Fixed hard disk media'"))
                {
                    if (searcher != null)
                    {
                        var results = searcher.Get();
                        if (results != null)
                        {
                            foreach (var queryObj in results)
                            {
                                if (queryObj.Properties != null)
                                {
                                    foreach (PropertyData pv in queryObj.Properties)
                                    {
                                        if (pv != null && pv.Value != null)
                                        {
                                            if (pv.Name == "Model" || pv.Name == "PNPDeviceID" || pv.Name == "SerialNumber")
                                            {
                                                info += pv.Value.ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return info;
        }

        private static string GetBaseBoardInfo()
        {
            var info = string.Empty;
            try
            {
                // Appends Manufacturer, Product, SerialNumber and Version with no separators, and
                // returns partial or empty text on error like the processor reader.
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BaseBoard"))
                {
                    if (searcher != null)
                    {
                        var results = searcher.Get();
                        if (results != null)
                        {
                            foreach (var queryObj in results)
                            {
                                if (queryObj.Properties != null)
                                {
                                    foreach (PropertyData pv in queryObj.Properties)
                                    {
                                        if (pv != null && pv.Value != null)
                                        {
                                            if (pv.Name == "Manufacturer" || pv.Name == "Product" || pv.Name == "SerialNumber" || pv.Name == "Version")
                                            {
                                                info += pv.Value.ToString();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return info;
        }

        private static string GetBIOSInfo()
        {
            var info = string.Empty;
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BIOS"))
                {
                    if (searcher != null)
                    {
                        var results = searcher.Get();
                        if (results == null)
                        {
                            foreach (var queryObj in results)
                            {
                                if (queryObj.Properties != null)
                                {
                                    foreach (PropertyData pv in queryObj.Properties)
                                    {
                                        if (pv != null)
                                        {
                                            if (pv.Name == "Manufacturer" || pv.Name == "Name" || pv.Name == "ReleaseDate")
                                            {
                                                if (pv.Value != null)
                                                {
                                                    info += pv.Value.ToString();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return info;
        }

        /// <summary>
        /// The result always starts with ";", followed by the OS version, another ";" and the
        /// runtime version from Environment.Version. A blank part leaves only its separator.
        /// </summary>
        private static string GetOSInfo()
        {
            var osInfo = ";";
            try
            {
                var osVersion = Environment.OSVersion.ToString();
                osInfo += string.IsNullOrWhiteSpace(osVersion) ? "" : osVersion;
                osInfo += ";";
                var osInstallationVersion = Environment.Version.ToString();
                osInfo += string.IsNullOrWhiteSpace(osInstallationVersion) ? "" : osInstallationVersion;
            }
            catch (Exception)
            {
            }
            return osInfo;
        }

        public static string ComputerName
        {
            get
            {
                // A whitespace-only machine name is returned as an empty string.
                string machineName = (string.IsNullOrWhiteSpace(Environment.MachineName) ? "" : Environment.MachineName);
                return machineName;
            }
        }

		public static bool WasUpdateAvailable { get; set; }

	    /// <summary>
	    /// Clears identity and data-selection fields in memory, then awaits the database reset and
	    /// finally resets the stored profile, without calling SetProfile. new Guid() is Guid.Empty
	    /// and new DateTime() is DateTime.MinValue. Properties not assigned here, such as
	    /// ServerRootUrl, ServerAuthCode, SubscriptionExpiryDate and the registration counts, keep
	    /// their in-memory values.
	    /// </summary>
	    public async static Task ResetApplication()
		{
			
			Guid=new Guid();
			Email = null;
			PhoneNumber = null;
			LastDataDownloadDate = new DateTime();
			LastDataUpdateCheckDate = new DateTime();
			IsDataExist = false;
			SelectedDataSubsetId = 0;
			SelectedDatasetId = 0;
			AllSubsets = null;
			StartupMessage = null;
			UpdateCheckInterval = 0;
            SubscriptionMessage = null;
			await Database.ResetDatabaseAsync();
		    DataAccess.AppProfile.ResetProfile(false);
		}

		/// <summary>
		/// Saves the cleared selection to the profile before resetting the database, so
		/// SetProfile's need for a non-null ServerRootUrl applies here too. Unlike
		/// ResetApplication, identity fields and messages are kept.
		/// </summary>
		public static void ResetData()
		{
			IsDataExist = false;
			SelectedDataSubsetId = 0;
			SelectedDatasetId = 0;
			AllSubsets = null;
			SetProfile();
			Database.ResetDatabase(true);
		}

        /// <summary>
        /// Joins the registry install path with CynoTo.exe without checking that the file exists.
        /// </summary>
        public static string GetApplicationPath()
        {
            var installationPath = GetInstallationPath();
            var appPath = Path.Combine(installationPath, "CynoTo.exe");
            return appPath;
        }

        public static string GetInstallationPath()
        {
            var registry = new CynoToRegistry();
            var installationPath = registry.GetValue(CynoToRegistryKey.InstallPath);
            return installationPath;
        }
	}
}
