/*
 * Talks to the CynoTo server over HTTP to list free data sets, obtain a download token, check
 * whether newer data exists, and fetch gzip data and image zip files, then unpacks that data into
 * the local database. Downloads come in two shapes. GetDownloadToken stores a token in
 * DownloadToken, GetData starts a WebClient file download with it, and ProcessDownloadedData later
 * reads the saved file. DownloadData instead receives the gzip body directly in one POST. Both
 * data paths gunzip, deserialize into JsonDataModel and pass it through InsertDataAsync to
 * Database.UpdateDatabaseAsync. Most state is shared through the static AppProfileManager, and
 * every public method returns an ActionToPerform whose ActionType names the next step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CynoTo.Desktop.DataAccess;
using CynoTo.WebApiModels;
using CynoTo.WebApiModels.JsonDataModel;
using System.Runtime.InteropServices;

namespace CynoTo.Desktop.BLL.WebApiManagers
{
    /// <summary>
    /// Most public operations catch their own exceptions and report them through the returned
    /// ActionToPerform, built from a flag, a message and an ActionType, rather than throwing to the
    /// caller.
    /// </summary>
    public class DataManager
    {
        /// <summary>
        /// Used only by GetImages and GetData, which start downloads with DownloadFileAsync. With
        /// the second constructor, the caller's own WebClient instance, with any handlers already
        /// attached to it, performs those downloads.
        /// </summary>
        public WebClient webClient { get; private set; }
        /// <summary>
        /// Written only by GetDownloadToken: TokenId on a valid response, or "" on an invalid one.
        /// Read by GetData to build its URL. It is null until GetDownloadToken has run, so a
        /// GetData call made earlier produces a URL that ends at downloadontoken/.
        /// </summary>
        public string DownloadToken { get; private set; }
        public DataManager()
        {
            webClient = new WebClient();
        }
        public DataManager(WebClient client) {
            webClient = client;
        }
        /// <summary>
        /// Sends a GET to data/getalldataset/{ApplicationId}. On a valid response it stores the
        /// data sets in AppProfileManager.FreeDataSets and returns SelectDataSet. Every failure
        /// comes back as ReportError.
        /// </summary>
        public async Task<ActionToPerform> GetFreeDataSets()
        {
            var actionToPerform = new ActionToPerform(true, "");
            using (var client = new HttpClient())
            {
                try
                {
                    // Relative request paths are resolved against this Uri by the standard Uri
                    // rules, so any path segment after its last slash would be replaced rather
                    // than extended.
                    client.BaseAddress = AppProfileManager.ServerRootUrl;
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    using (var responseMessage = await client.GetAsync("data/getalldataset/" + AppProfileManager.ApplicationId))
                    {
                        // A non-success status reports the plain reason phrase. Only when the
                        // HttpValidator classifies the status as a server error is that phrase run
                        // through GetError with true.
                        if (!responseMessage.IsSuccessStatusCode)
                        {
                            var validator = new HttpValidator();
                            string error = responseMessage.ReasonPhrase;
                            if (validator.IsServerError(responseMessage.StatusCode))
                            {
                                error = validator.GetError(responseMessage.ReasonPhrase, true);
                            }

                            actionToPerform.SetAction(false, error, ActionType.ReportError);
                            return actionToPerform;
                        }

                        string responseJson;
                        AllDataSetResponseModel response;
                        // This inner try keeps a failure to read or parse the body apart from
                        // transport errors, so it gets its own fixed message instead of the
                        // exception text.
                        try
                        {
                            responseJson = await responseMessage.Content.ReadAsStringAsync();
                            response = JsonConvert.DeserializeObject<AllDataSetResponseModel>(responseJson);
                        }
                        catch (Exception ex)
                        {
                            actionToPerform.SetAction(false, "An error occured while processing the response from the server.", ActionType.ReportError);
                            return actionToPerform;
                        }
                        if (response.IsValid)
                        {
                            AppProfileManager.FreeDataSets = response.CollectionOfDataSet;
                            actionToPerform.SetAction(true, "", ActionType.SelectDataSet);
                            return actionToPerform;
                        }

                        // The server answered but marked its response invalid, so the server's own
                        // Error text is passed on with ReportError.
                        actionToPerform.SetAction(true, response.Error, ActionType.ReportError);
                        return actionToPerform;
                    }
                }
                catch (Exception ex)
                {
                    // Reached when GetAsync itself fails, for example when the host cannot be
                    // reached. The exception message is converted by GetError with false.
                    var validator = new HttpValidator();
                    actionToPerform.SetAction(false, validator.GetError(ex.Message, false), ActionType.ReportError);
                }
            }
            // Only the outer catch leads here, because every path through the using block returns
            // earlier.
            return actionToPerform;
        }
        /// <summary>
        /// Builds a DataRequestModel from the device identity and the request-time logging fields,
        /// then POSTs it to download/downloaddataset. A valid answer stores the token for GetData
        /// and returns DownloadData. datasetId defaults to 0.
        /// </summary>
        public async Task<ActionToPerform> GetDownloadToken(int datasetId = 0)
        {
            var actionToPerform = new ActionToPerform(true, "");
            // The device id is part of the request body, so it is fetched lazily before the model
            // is built if it is still missing.
            if (AppProfileManager.DeviceId == null) await AppProfileManager.GetDeviceIdAsync();
            var requestModel = new DataRequestModel
            {
                AppId = AppProfileManager.ApplicationId,
                AppVersion = AppProfileManager.ApplicationVersion,
                DeviceId = AppProfileManager.DeviceId,
                GUID = AppProfileManager.Guid,
                DatasetID = datasetId,
                ComputerName = AppProfileManager.ComputerName,
                LastRequestTimeLogged = AppProfileManager.LastRequestTimeLogged,
                IsLastRequestTimeLogged = AppProfileManager.IsLastRequestTimeLogged
            };
            var dataRequest = JsonConvert.SerializeObject(requestModel);
            using (var content = new StringContent(dataRequest))
            using (var client = new HttpClient())
            {
                try
                {
                    client.BaseAddress = AppProfileManager.ServerRootUrl;
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    // Adding a second value under the same header name appends to the header
                    // rather than replacing it, so the request accepts both JSON and gzip.
                    client.DefaultRequestHeaders.Add("Accept", "application/x-gzip");
                    // StringContent defaults to text/plain, so the JSON media type has to be set
                    // explicitly for the server to read the body as JSON.
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (var responseMessage = await client.PostAsync("download/downloaddataset", content))
                    {
                        if (!responseMessage.IsSuccessStatusCode)
                        {
                            var validator = new HttpValidator();
                            string error = responseMessage.ReasonPhrase;
                            if (validator.IsServerError(responseMessage.StatusCode))
                            {
                                error = validator.GetError(responseMessage.ReasonPhrase, true);
                            }

                            actionToPerform.SetAction(false, error, ActionType.ReportError);
                            return actionToPerform;
                        }

                        string responseJson;
                        TokenResponseModel tokenResponseModel;
                        try
                        {
                            responseJson = await responseMessage.Content.ReadAsStringAsync();
                            tokenResponseModel = JsonConvert.DeserializeObject<TokenResponseModel>(responseJson);
                            // This call sits inside the try on purpose. An empty body deserializes
                            // to null, and the RequestTime access then throws, which lands in the
                            // catch below with a fixed message.
                            AppProfileManager.UpdateRequestTime(tokenResponseModel.RequestTime);
                        }
                        catch (Exception ex)
                        {
                            // The try/finally sets the error action even if
                            // LastRequestTimeLoggedFailed throws. In that case the exception
                            // escapes this catch, and the outer catch calls
                            // LastRequestTimeLoggedFailed again and overwrites the action with
                            // GetError of that exception's message.
                            try
                            {
                                AppProfileManager.LastRequestTimeLoggedFailed();
                            }
                            finally
                            {
                                actionToPerform.SetAction(false, "An error occured while processing the response from the server.", ActionType.ReportError);
                            }
                            return actionToPerform;
                        }
                        if (tokenResponseModel.IsValid)
                        {
                            // The expiry date and the cleared verification flag are assigned
                            // before SetProfile, so that call sees all three changes.
                            DownloadToken = tokenResponseModel.TokenId;
                            AppProfileManager.SubscriptionExpiryDate = tokenResponseModel.ExpiryDate;
                            AppProfileManager.IsVerificationSent = false;
                            AppProfileManager.SetProfile();
                            actionToPerform.SetAction(true, "", ActionType.DownloadData);
                            return actionToPerform;
                        }
                        // Clearing the token stops a later GetData from reusing a token left over
                        // from an earlier successful call.
                        DownloadToken = "";
                        actionToPerform.SetAction(false, tokenResponseModel.Error, ActionType.ReportError);
                        return actionToPerform;
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Transport failures also mark the request-time log as failed. The finally
                        // guarantees the error action is set even if that marking throws.
                        AppProfileManager.LastRequestTimeLoggedFailed();
                    }
                    finally
                    {
                        var validator = new HttpValidator();
                        actionToPerform.SetAction(false, validator.GetError(ex.Message, false), ActionType.ReportError);
                    }
                }
            }
            return actionToPerform;
        }
        /// <summary>
        /// Starts an asynchronous download of the image zip from ads/adsDownload/{Email} to
        /// ImageZipFilePath. DownloadFileAsync returns at once, so DownloadImages here only means
        /// the transfer started. Errors during the transfer are reported through WebClient's
        /// completion event, not through this catch.
        /// </summary>
        public ActionToPerform GetImages(int datasetId = 0)
        {
            var actionToPerform = new ActionToPerform(true, "");
            try
            {
                var email = CynoTo.Desktop.BLL.AppProfileManager.Email;
                var imagesDownloadUrl = CynoTo.Desktop.BLL.AppProfileManager.ServerRootUrl + "ads/adsDownload/" + email + "\\";
                // The catch covers failures raised before the transfer begins: new Uri rejecting
                // the concatenated string, or WebClient throwing NotSupportedException because
                // another asynchronous operation is already running on it.
                webClient.DownloadFileAsync(new Uri(imagesDownloadUrl), AppProfileManager.ImageZipFilePath);
                actionToPerform.SetAction(true, "", ActionType.DownloadImages);
            }
            catch (Exception ex)
            {
                var validator = new HttpValidator();
                actionToPerform.SetAction(false, validator.GetError(ex.Message, false), ActionType.ReportError);
            }
            return actionToPerform;
        }

        /// <summary>
        /// Opens the zip at ImageZipFilePath with Ionic.Zip and extracts each entry into the app's
        /// Images folder, overwriting existing files silently. It has to run after the GetImages
        /// transfer has finished writing the file. On success the next action it names is
        /// DownloadData.
        /// </summary>
        public ActionToPerform ProcessImages()
        {
            var actionToPerform = new ActionToPerform(true, "");
            using (var zip = Ionic.Zip.ZipFile.Read(AppProfileManager.ImageZipFilePath))
            {
                try
                {
                    var imagesFolder = AppProfileManager.AppFolderPath + "//Images//";
                    foreach (var e in zip)
                    {
                        // Entries whose resolved path falls outside the images folder are skipped,
                        // not extracted. For example, ..\x.png resolves to the app folder itself
                        // and fails the prefix test in IsInsideFolder.
                        if (!IsInsideFolder(imagesFolder, e.FileName))
                        {
                            continue;
                        }
                        e.Extract(imagesFolder, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                    }
                    actionToPerform.SetAction(true, "", ActionType.DownloadData);
                }
                catch (Exception)
                {
                    actionToPerform.SetAction(true, "An error occured while processing metadata.", ActionType.ReportError);
                    return actionToPerform;
                }
            }
            return actionToPerform;
        }

        /// <summary>
        /// Resolves the folder to a full path ending in a separator, combines the entry name with
        /// it, resolves that too, and checks the prefix case-insensitively. The trailing separator
        /// matters: without it, C:\App\Images would also match C:\App\ImagesOld\a.png. Path.Combine
        /// returns a rooted entry name unchanged, so an absolute entry passes only if it really
        /// lies under the folder.
        /// </summary>
        private static bool IsInsideFolder(string folder, string entryName)
        {
            var folderFullPath = Path.GetFullPath(folder);
            if (!folderFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                folderFullPath += Path.DirectorySeparatorChar;
            }
            var entryFullPath = Path.GetFullPath(Path.Combine(folderFullPath, entryName));
            return entryFullPath.StartsWith(folderFullPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same fire-and-forget pattern as GetImages, but it downloads
        /// download/downloadontoken/{DownloadToken} to JsonZipFilePath. GetDownloadToken must have
        /// stored a valid token first, and ProcessDownloadedData reads the file only after the
        /// transfer has completed.
        /// </summary>
        public ActionToPerform GetData(int datasetId = 0)
        {
            var actionToPerform = new ActionToPerform(true, "");
            try
            {
                var downloadUrl = AppProfileManager.ServerRootUrl + "download/downloadontoken/" + DownloadToken;
                webClient.DownloadFileAsync(new Uri(downloadUrl), AppProfileManager.JsonZipFilePath);
                actionToPerform.SetAction(true, "", ActionType.DownloadData);
            }
            catch (Exception ex)
            {
                var validator = new HttpValidator();
                actionToPerform.SetAction(false, validator.GetError(ex.Message, false), ActionType.ReportError);
            }
            return actionToPerform;
        }

        /// <summary>
        /// Reads the file fetched by GetData, gunzips it on a worker task, decodes the bytes as
        /// UTF-16 little-endian text, deserializes it on another task, then clears the local data
        /// and inserts the new model. Profile fields are recorded only when the insert succeeds.
        /// Every exception is reported with the same decompressing message.
        /// </summary>
        public async Task<ActionToPerform> ProcessDownloadedData(int datasetId = 0)
        {
            var actionToPerform = new ActionToPerform(true, "");
            try
            {
                // Just Get the zip file first
                List<byte> serializedJsonData = new List<byte>();
                // FileMode.Open throws if GetData's file is missing. Because the await sits inside
                // the using, the stream stays open until decompression has finished.
                using (var fileStream = File.Open(AppProfileManager.JsonZipFilePath, FileMode.Open))
                {
                    serializedJsonData = await Task.Factory.StartNew(() =>
                        {
                            // Then decompress it and assign it to bytes
                            return DecompressFile(fileStream);
                        });
                }
                var responseJson = UnicodeEncoding.Unicode.GetString(serializedJsonData.ToArray(), 0, serializedJsonData.Count);
                // Dropping the byte list here lets it be collected before the large
                // deserialization below allocates the model.
                serializedJsonData = null;
                // Finally put the response to Json model
                JsonDataModel json = await Task.Factory.StartNew(() => {
                    var model = JsonConvert.DeserializeObject<JsonDataModel>(responseJson);
                    // The lambda captures the variable itself, so this assignment also clears the
                    // outer responseJson once parsing is done, releasing the string.
                    responseJson = null;
                    return model;
                });

                // Reset the data
                AppProfileManager.ResetData();
                // Insert the model
                var functionResult = await this.InsertDataAsync(json);
                // And save the result, (only if the data was succesfully inserted)
                AppProfileManager.GetProfile();
                if (functionResult.IsSuccesful)
                {
                    json = null;
                    AppProfileManager.IsDataExist = true;
                    AppProfileManager.SelectedDatasetId = datasetId;
                    // On a formulary terminal the stored date comes from the server through
                    // GetDataDownloadTime, which itself falls back to local time. CheckForUpdate
                    // later sends this value, converted to UTC, as LastDateModified.
                    AppProfileManager.LastDataDownloadDate = AppProfileManager.IsFormularyTerminal
                        ? await GetDataDownloadTime()
                        : DateTime.Now;
                    AppProfileManager.LastDataUpdateCheckDate = DateTime.Now;
                    AppProfileManager.SetProfile();
                    actionToPerform.SetAction(true, "", ActionType.BeginApp);
                }
                else
                {
                    var validator = new HttpValidator();
                    actionToPerform.SetAction(false, validator.GetError("An error occured while updating data locally.", false), ActionType.ReportError);
                    return actionToPerform;
                }
                return actionToPerform;
            }
            catch (Exception ex)
            {
                var validator = new HttpValidator();
                actionToPerform.SetAction(false, validator.GetError("An error occured while decompressing data.", false), ActionType.ReportError);
                return actionToPerform;
            }
        }
        /// <summary>
        /// Asks Download/GetDownloadTime for the server's download time. It returns that time only
        /// when the request succeeds, the body parses, and the model is valid. Every other outcome,
        /// including exceptions, yields the local time captured at entry, so callers always get a
        /// usable date.
        /// </summary>
        private async Task<DateTime> GetDataDownloadTime()
        {
            DataDownloadTimeModel response = null;
            var downloadTime = DateTime.Now;
            using (var client = new HttpClient())
            {
                client.BaseAddress = AppProfileManager.ServerRootUrl;
                client.DefaultRequestHeaders.Add("Accept", "application/json");
                try
                {
                    using (var responseMessage = await client.GetAsync("Download/GetDownloadTime"))
                    {
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            var responseJson = await responseMessage.Content.ReadAsStringAsync();
                            try
                            {
                                response = JsonConvert.DeserializeObject<DataDownloadTimeModel>(responseJson);
                            }
                            catch (Exception)
                            {
                            }

                            // A null model comes from an empty body or from a parse exception
                            // swallowed above.
                            if (response == null || !response.IsValid)
                            {
                                return downloadTime;
                            }
                            downloadTime = response.DownloadTime;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return downloadTime;
        }
        /// <summary>
        /// Compares whole calendar days between today and the last update check. Example: with an
        /// interval of 7, a last check on day 1 and today on day 9 gives 8 &gt; 7, so
        /// CheckForUpdate runs; on day 8 it gives 7, so BeginApp is returned. A negative
        /// difference, meaning a last check dated in the future, also forces a check.
        /// </summary>
        public async Task<ActionToPerform> InitialCheckForUpdate()
        {
            var actionToPerform = new ActionToPerform(true, "");
            AppProfileManager.GetProfile();
            var now = DateTime.Now;
            var daysPast = now.Date - AppProfileManager.LastDataUpdateCheckDate.Date;
            if (daysPast.TotalDays > AppProfileManager.UpdateCheckInterval || daysPast.TotalDays < 0)
            {
                actionToPerform = await CheckForUpdate();
            }
            else
            {
                actionToPerform.SetAction(true, "", ActionType.BeginApp);
            }
            return actionToPerform;
        }
        /// <summary>
        /// Requires that data has already been downloaded. It POSTs the installation identity and
        /// LastDateModified to update/isupdateavailable and maps the reply: invalid installation
        /// gives ResetApp, an available update gives Download, and otherwise it returns an
        /// up-to-date notice. When the server cannot be reached, the time since the last successful
        /// check decides between ResetApp and ReportError.
        /// </summary>
        public async Task<ActionToPerform> CheckForUpdate()
        {
            var actionToPerform = new ActionToPerform(true, "");

            AppProfileManager.GetProfile();
            if (AppProfileManager.DeviceId == null) await AppProfileManager.GetDeviceIdAsync();
            if (!AppProfileManager.IsDataExist)
            {
                actionToPerform.SetAction(true, "Your have not downloaded data yet.", ActionType.ReportError);
                return actionToPerform;
            }

            var requestModel = new IsUpdateAvailableRequestModel
            {
                DeviceId = AppProfileManager.DeviceId,
                InstallationGuid = AppProfileManager.Guid,
                AppVersion = AppProfileManager.ApplicationVersion,
                ComputerName = AppProfileManager.ComputerName,
                LastRequestTimeLogged = AppProfileManager.LastRequestTimeLogged,
                IsLastRequestTimeLogged = AppProfileManager.IsLastRequestTimeLogged,
                LastDateModified = AppProfileManager.LastDataDownloadDate.ToUniversalTime()
            };
            var dataRequest = JsonConvert.SerializeObject(requestModel);
            using (var content = new StringContent(dataRequest))
            using (var client = new HttpClient())
            {
                try
                {
                    client.BaseAddress = AppProfileManager.ServerRootUrl;
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    using (var responseMessage = await client.PostAsync("update/isupdateavailable", content))
                    {
                        if (!responseMessage.IsSuccessStatusCode)
                        {
                            var validator = new HttpValidator();
                            string error = responseMessage.ReasonPhrase;
                            if (validator.IsServerError(responseMessage.StatusCode))
                            {
                                error = validator.GetError(responseMessage.ReasonPhrase, true);
                            }

                            actionToPerform.SetAction(false, error, ActionType.ReportError);
                            return actionToPerform;
                        }

                        string responseJson;
                        IsUpdateAvailableResponseModel response;
                        try
                        {
                            responseJson = await responseMessage.Content.ReadAsStringAsync();
                            response = JsonConvert.DeserializeObject<IsUpdateAvailableResponseModel>(responseJson);
                            AppProfileManager.UpdateRequestTime(response.RequestTime);
                        }
                        catch (Exception ex)
                        {
                            // Unlike GetDownloadToken, this call is not guarded by try/finally. If
                            // it throws, the outer catch handles that exception instead.
                            AppProfileManager.LastRequestTimeLoggedFailed();
                            actionToPerform.SetAction(false, "An error occured while processing the response from the server.", ActionType.ReportError);
                            return actionToPerform;
                        }
                        if (response.IsValid)
                        {
                            if (!response.IsInstallationValid)
                            {
                                actionToPerform.SetAction(true, response.Error, ActionType.ResetApp);
                            }
                            else
                            {
                                // The verification flag is copied only for a valid installation.
                                // On every other branch it keeps its initial value.
                                actionToPerform.IsVerificationRequired = response.IsInstallationVerificationRequired;
                                if (response.IsUpdateAvailable)
                                {
                                    actionToPerform.SetAction(true, response.Error, ActionType.Download);
                                    AppProfileManager.WasUpdateAvailable = true;
                                }
                                else
                                {
                                    actionToPerform.SetAction(true, "Your data is already up-to-date.", ActionType.ReportError);
                                }
                            }
                        }
                        else
                        {
                            actionToPerform.SetAction(false, response.Error, ActionType.ReportError);
                        }
                        // DateTime's default equals MinValue, so an expiry date missing from the
                        // JSON stays at MinValue and is ignored here, as is the MaxValue sentinel.
                        var validDate = response.ExpiryDate.Date;
                        if (validDate != DateTime.MinValue.Date && validDate != DateTime.MaxValue.Date)
                        {
                            AppProfileManager.SubscriptionExpiryDate = response.ExpiryDate;
                        }
                        // The check date is refreshed after any parsed response, valid or not.
                        // That resets the day count used by InitialCheckForUpdate and
                        // IsResetRequired.
                        AppProfileManager.LastDataUpdateCheckDate = DateTime.Now;
                        AppProfileManager.SetProfile();
                    }
                }
                catch (Exception ex)
                {
                    // A SQLiteException gets its own message with ActionType.None and skips the
                    // reset test. Any other exception, such as a network failure, goes through
                    // IsResetRequired.
                    if (!(ex is SQLite.SQLiteException))
                    {
                        var resetResult = IsResetRequired();
                        if (resetResult.IsSuccesful)
                        {
                            resetResult.Reason = resetResult.Reason.Trim();
                            int days;
                            // Reason holds whole days as text, for example 40 days since the last
                            // check gives "40" and the message "40 days". "One Month" appears only
                            // if that text does not parse as an integer.
                            var duration = int.TryParse(resetResult.Reason, out days) ? resetResult.Reason + " days" : "One Month";
                            var message = ex.Message;
                            var validator = new HttpValidator();
                            var error = validator.GetError(message, false) + "\n\nApplication has to reset as data has not been updated for " + duration + ".\nLog in to CynoTo after connecting to internet.";
                            actionToPerform.SetAction(false, error, ActionType.ResetApp);
                        }
                        else
                        {
                            var validator = new HttpValidator();
                            actionToPerform.SetAction(false, validator.GetError(ex.Message, false), ActionType.ReportError);
                        }
                    }
                    else
                    {
                        actionToPerform.SetAction(false, "Update date change failed.", ActionType.None);
                    }
                }
            }
            return actionToPerform;
        }

        /// <summary>
        /// Succeeds when more than 31 whole calendar days have passed since
        /// LastDataUpdateCheckDate, putting the day count in Reason. Exactly 31 days returns false,
        /// and Reason is then left unset.
        /// </summary>
        private static FuncResult IsResetRequired()
        {
            var functionResult = new FuncResult();
            var lastUpdateCheckDate = AppProfileManager.LastDataUpdateCheckDate;
            var daysPast = DateTime.Now.Date - lastUpdateCheckDate.Date;
            if (daysPast.TotalDays > 31)
            {
                functionResult.IsSuccesful = true;
                functionResult.Reason = daysPast.TotalDays.ToString();
            }
            else
            {
                functionResult.IsSuccesful = false;
            }
            return functionResult;
        }

        /// <summary>
        /// Copies each collection of the downloaded model into DataAccess entity lists, then hands
        /// them all to Database.UpdateDatabaseAsync in one call. A null collection makes Select
        /// throw ArgumentNullException, which propagates to the calling method's catch.
        /// </summary>
        private async Task<FuncResult> InsertDataAsync(JsonDataModel updatedJson)
        {
            var functionResult = new FuncResult();
            var dataUpdate = new DataUpdateModel();
            dataUpdate.MinAppVersion = updatedJson.MinAppVersion;
            dataUpdate.UpdateCheckInterval = updatedJson.UpdateCheckInterval;
            // Null message texts are stored as empty strings, so the entity never carries null for
            // these three fields.
            dataUpdate.Message = string.IsNullOrEmpty(updatedJson.StartupMessage)
                ? ""
                : updatedJson.StartupMessage;
            dataUpdate.FreeDataMessage = updatedJson.FreeDataMessage == null ? "" : updatedJson.FreeDataMessage;
            dataUpdate.InteractionAdditionalInfo = updatedJson.InteractionAdditionalInfo == null ? "" : updatedJson.InteractionAdditionalInfo;
            var brandGenericsList = updatedJson.BrandGenerics;
            // ToList forces the lazy Select to run before the source list is cleared on the next
            // line. Without it, clearing would empty the projected sequence too.
            dataUpdate.BrandGenerics = brandGenericsList.Select(x => new BrandGeneric()
            {
                BrandGenericId = x.BrandGenericId,
                BrandId = x.BrandId,
                GenericId = x.GenericId,
                DataSubsetId = x.DataSubsetId
            }).ToList();
            // Each source list is cleared and dropped right after conversion, which keeps only one
            // copy of each collection alive at a time.
            brandGenericsList.Clear();
            brandGenericsList = null;

            var categoriesList = updatedJson.Categories;
            // The source members are single letters, and the assignments here are the only link
            // between them and the named entity fields. The same holds for item categories and
            // item prices below.
            dataUpdate.Categories = categoriesList.Select(x => new Category()
            {
                CategoryId = x.a,
                CategoryName = x.b
            }).ToList();
            categoriesList.Clear();
            categoriesList = null;

            var dataSubsetsList = updatedJson.DataSubsets;
            dataUpdate.DataSubsets = dataSubsetsList.Select(x => new DataSubset()
            {
                DataSubsetId = x.DataSubsetId,
                DataSetId = x.DataSetId,
                DataSubsetCurrency = x.DataSubsetCurrency,
                DataSubsetName = x.DataSubsetName,
                DateCreated = x.Date_Created,
                DateModified = x.Date_Modified,
                DateLastUpdated = x.DateLastUpdated,
                DatePublished = x.DatePublished,
                isDisabled = x.IsDisabled,
                Remarks = x.Remarks
            }).ToList();
            dataSubsetsList.Clear();
            dataSubsetsList = null;

            var interactionDetailsList = updatedJson.InteractionDetails;
            // Only these four members are copied for interaction details.
            dataUpdate.InteractionDetails = interactionDetailsList.Select(x => new InteractionDetail()
            {
                GenericId = x.GenericId,
                InteractionDetailId = x.InteractionDetailId,
                InteractionGroup = x.InteractionGroup,
                InteractionMasterId = x.InteractionMasterId,


            }).ToList();
            interactionDetailsList.Clear();
            interactionDetailsList = null;

            var interactionMastersList = updatedJson.InteractionMasters;
            dataUpdate.InteractionMasters = interactionMastersList.Select(x => new InteractionMaster()
            {
                InteractionMasterId = x.InteractionMasterId,
                Effect = x.Effect,
                Severity = x.Severity,
                Management=x.Management,
                Mechanism=x.Mechanism,
                BookReference=x.BookReference,
                AdditionalInfo=x.AdditionalInfo,
            }).ToList();
            interactionMastersList.Clear();
            interactionMastersList = null;

            var itemCategoryList = updatedJson.ItemCategories;
            dataUpdate.ItemCategories = itemCategoryList.Select(x => new ItemCategory()
            {
               ContentId=x.c,
               ItemCategoryId=x.a,
               TherapeuticId=x.b,
               DrugCategoryId=x.d,
               IsBrandwise=x.e
            }).ToList();
            itemCategoryList.Clear();
            itemCategoryList = null;

            var itemPricesList = updatedJson.ItemPrices;
            // The letters map onto price fields in a non-alphabetical order, so any change here
            // must follow the assignments exactly as written.
            dataUpdate.ItemPrices = itemPricesList.Select(x => new ItemPrice()
            {
                ItemPriceId = x.a,
                AutoUpdatePrice = x.f,
                DataSubsetId=x.g,
                InPatientPrice=x.e,
                ItemId=x.b,
                RetailPrice=x.d,
                TradePrice=x.c
              }).ToList();
            itemPricesList.Clear();
            itemPricesList = null;

            var itemsList = updatedJson.Items;
            dataUpdate.Items = itemsList.Select(x => new Item()
            {
                ItemId = x.ItemId,
                CompanyId = x.CompanyId,
                BrandId = x.BrandId,
                BrandExtension = x.BrandExtension,
                DosageForm = x.DosageForm,
                DosageFormExtension = x.DosageFormExtension,
                ItemCategoryId=x.ItemCategoryId,
                PackSize=x.PackSize,
                RegistrationNumber=x.RegistrationNumber,
                Strength= x.Strength
            }).ToList();
            itemsList.Clear();
            itemsList = null;

            var prescriptionList = updatedJson.Prescriptions;
            dataUpdate.Prescriptions = prescriptionList.Select(x => new CynoTo.Desktop.DataAccess.Prescription()
            {
                ItemCategoryId=x.ItemCategoryId,
                PrescriptionId=x.PrescriptionId,
                PrescriptionText=x.PrescriptionText,
                PrescriptionTypeId=x.PrescriptionTypeId,
                
            }).ToList();
            prescriptionList.Clear();
            prescriptionList = null;

            var prescriptionTypeList = updatedJson.PrescriptionTypes;
            dataUpdate.PrescriptionTypes = prescriptionTypeList.Select(x => new CynoTo.Desktop.DataAccess.PrescriptionType()
            {
               PrescriptionTypeId=x.PrescriptionTypeId,
               TypeName=x.TypeName,
               TypeSequence=x.TypeSequence,
               TypeColour=x.TypeColour
            }).ToList();
            prescriptionTypeList.Clear();
            prescriptionTypeList = null;

            var adBrandList = updatedJson.AdBrands;
            dataUpdate.AdBrands = adBrandList.Select(x => new CynoTo.Desktop.DataAccess.AdBrand()
            {
               ContentId=x.ContentId,
               FileName=x.FileName,
               CompanyId=x.CompanyId,
               BrandId=x.BrandId,
               DataSubsetId=x.DataSubsetId,
            }).ToList();
            adBrandList.Clear();
            adBrandList = null;

            updatedJson = null;
            // The FuncResult's IsSuccesful decides whether the callers record the download in the
            // profile.
            return await Database.UpdateDatabaseAsync(dataUpdate);
        }
        /// <summary>
        /// Reads the gzip stream one byte at a time into a list until ReadByte returns -1.
        /// Disposing the GZipStream also closes the stream passed in, because it is created without
        /// leaveOpen. Input that is not gzip throws InvalidDataException, which the callers catch.
        /// </summary>
        private List<byte> DecompressFile(Stream stream)
        {
             var memoryList = new List<byte>();
             using (Stream gStream = new GZipStream(stream, CompressionMode.Decompress))
             {
                 while (true)
                 {
                     int i = gStream.ReadByte();
                     if (i == -1)
                         break;
                     memoryList.Add((byte)i);
                 }
             }
            return memoryList;
        }

        /// <summary>
        /// One-request variant of the download. It POSTs a smaller DataRequestModel to the same
        /// endpoint as GetDownloadToken. A gzip reply is the data itself and is decompressed,
        /// decoded as UTF-8 and inserted. Any other reply is read as a DataResponseModel: valid
        /// gives DownloadData, invalid gives Subscribe. Transport and status failures send the user
        /// to Login.
        /// </summary>
        public async Task<ActionToPerform> DownloadData(string deviceId, int datasetId = 0, int selectedDataSubsetId = 0)
        {
            var actionToPerform = new ActionToPerform(true, "");
            var requestModel = new DataRequestModel
            {
                AppId = AppProfileManager.ApplicationId,
                DeviceId = deviceId,
                GUID = AppProfileManager.Guid,
                DatasetID = datasetId
            };
            var dataRequest = JsonConvert.SerializeObject(requestModel);
            using (var content = new StringContent(dataRequest))
            using (var client = new HttpClient())
            {
                try
                {
                    client.BaseAddress = AppProfileManager.ServerRootUrl;
                    client.DefaultRequestHeaders.Add("Accept", "application/json");
                    client.DefaultRequestHeaders.Add("Accept", "application/x-gzip");
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // This response is not in a using block. It is disposed explicitly in both
                    // branches below.
                    var responseMessage = await client.PostAsync("download/downloaddataset", content);
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        var gZipMediaType = new MediaTypeHeaderValue("application/x-gzip");
                        // A reply without a Content-Type header makes this comparison throw
                        // NullReferenceException, which the general catch turns into a Login
                        // action.
                        if (responseMessage.Content.Headers.ContentType.MediaType == gZipMediaType.MediaType)
                        {
                            var serializedJsonData = new List<byte>();
                            // Just Get the zip file first
                            using (Stream fileStream = await responseMessage.Content.ReadAsStreamAsync())
                            {
                                // Then decompress it and assign it to bytes
                                serializedJsonData = await Task.Factory.StartNew(() =>
                                {
                                    return DecompressFile(fileStream);
                                });
                            }
                            // Unlike ProcessDownloadedData, the decompressed bytes here are
                            // decoded as UTF-8.
                            var responseJson = Encoding.UTF8.GetString(serializedJsonData.ToArray(), 0, serializedJsonData.Count);
                            serializedJsonData.Clear();
                            serializedJsonData = null;
                            try
                            {
                                // The response is released before the long deserialization and
                                // insert. Failures in either step are reported with the
                                // decompressing message and ActionType.None.
                                responseMessage.Dispose();
                                responseMessage = null;
                                // Finally put the response to Json model
                                JsonDataModel json = await Task.Factory.StartNew(() =>
                                {
                                    var model = JsonConvert.DeserializeObject<JsonDataModel>(responseJson);
                                    responseJson = null;
                                    return model;
                                });
                                // Insert the model
                                var functionResult = await this.InsertDataAsync(json);
                                // And save the result, (only if the data was succesfully inserted)
                                if (functionResult.IsSuccesful)
                                {
                                    json = null;
                                    AppProfileManager.IsDataExist = true;
                                    // Only this path records SelectedDataSubsetId. The local clock
                                    // supplies both dates, with no server time lookup.
                                    AppProfileManager.SelectedDataSubsetId = selectedDataSubsetId;
                                    AppProfileManager.SelectedDatasetId = datasetId;
                                    AppProfileManager.LastDataDownloadDate = DateTime.Now;
                                    AppProfileManager.LastDataUpdateCheckDate = DateTime.Now;
                                    AppProfileManager.SetProfile();
                                    actionToPerform.SetAction(true, "", ActionType.BeginApp);
                                }
                                else
                                {
                                    var validator = new HttpValidator();
                                    actionToPerform.SetAction(false, validator.GetError("ERROR OCCURED DURING UPDATING DATABASE", false), ActionType.None);
                                }
                            }
                            catch (Exception)
                            {
                                var validator = new HttpValidator();
                                actionToPerform.SetAction(false, validator.GetError("ERROR WHILE DECOMPRESSING FILE", false), ActionType.None);
                                return actionToPerform;
                            }
                        }
                        else
                        {
                            DataResponseModel response;
                            try
                            {
                                try
                                {
                                    var responseJson = await responseMessage.Content.ReadAsStringAsync();
                                    response = JsonConvert.DeserializeObject<DataResponseModel>(responseJson);
                                }
                                catch (Exception)
                                {
                                    var validator = new HttpValidator();
                                    actionToPerform.SetAction(false, validator.GetError("ERROR WHILE DOWNLOADING", false), ActionType.None);
                                    return actionToPerform;
                                }
                            }
                            finally
                            {
                                // The finally disposes the response even when parsing fails and
                                // the inner catch returns. An empty body still parses to null, and
                                // the IsValid access below then throws into the general catch.
                                responseMessage.Dispose();
                                responseMessage = null;
                            }
                            if (response.IsValid)
                            {
                                actionToPerform.SetAction(true, "", ActionType.DownloadData);
                            }
                            else
                            {
                                actionToPerform.SetAction(false, response.Error, ActionType.Subscribe);
                            }
                        }
                    }
                    else
                    {
                        // This branch ignores the reason phrase and passes an empty string to
                        // GetError, using only the server-error classification.
                        var validator = new HttpValidator();
                        string error = "";
                        if (validator.IsServerError(responseMessage.StatusCode))
                        {
                            error = validator.GetError("", true);
                        }
                        else
                        {
                            error = validator.GetError("", false);
                        }
                        actionToPerform.SetAction(false, error, ActionType.Login);
                    }
                }
                catch (TaskCanceledException)
                {
                    // HttpClient signals a timeout with TaskCanceledException. This catch must
                    // precede the general one, and it reports the failure as a connection error.
                    var error = "Internet connection error.";
                    var validator = new HttpValidator();
                    actionToPerform.SetAction(false, validator.GetError(error, false), ActionType.Login);
                }
                catch (Exception ex)
                {
                    var validator = new HttpValidator();
                    actionToPerform.SetAction(false, validator.GetError(ex.Message, false), ActionType.Login);
                }
            }
            return actionToPerform;
        }
    }
}
