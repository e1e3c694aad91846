// Stand-in server: plays the product's web API (sign-in, scratch cards, data and ads) and a
// hospital's local server for the desktop program, with its accounts in memory. Sign-in and
// billing are plain stand-ins: nothing is mailed (the verification link is printed) and every
// scratch card is unpaid unless a test adds it through AddPaidCard.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CynoTo.Desktop;
using CynoTo.Desktop.BLL.Security;
using CynoTo.WebApiModels;
using CynoTo.WebApiModels.JsonDataModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace CynoTo.StandIn
{
    public static class StandInServer
    {
        /// <summary>
        /// An installation the server issued: a user's (by email) or a registered terminal's.
        /// </summary>
        private class Installation
        {
            public Guid Guid = Guid.NewGuid();
            public string Email;
            public string ComputerName;
            public bool IsVerified;
            public bool HasDetails;
            public string PhoneNumber;
            public int OwnDataSetId;
            public int LastDataSetId;
        }

        private static readonly ConcurrentDictionary<Guid, Installation> Installations = new ConcurrentDictionary<Guid, Installation>();
        private static readonly ConcurrentDictionary<string, int> PaidCards = new ConcurrentDictionary<string, int>();
        private static readonly ConcurrentDictionary<string, int> Tokens = new ConcurrentDictionary<string, int>();
        private static IConfiguration _settings;

        public static string DataFolder { get { return Path.Combine(AppContext.BaseDirectory, "Data"); } }

        public static string DataSetFile(int dataSetId)
        {
            return Path.Combine(DataFolder, "dataset-" + dataSetId + ".json");
        }

        /// <summary>
        /// The one way to pay a card: a test's own call. The card then subscribes to the data set.
        /// </summary>
        public static void AddPaidCard(string cardNumber, int dataSetId)
        {
            PaidCards[cardNumber] = dataSetId;
        }

        public static WebApplication Start(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var app = builder.Build();
            _settings = app.Configuration;
            var api = app.MapGroup("/api");

            #region Sign-in
            api.MapPost("authen/login", (AuthPhNumRequestModel rm) =>
            {
                var installation = Installations.Values.FirstOrDefault(x => x.ComputerName == null && x.Email == rm.AuthenId)
                                   ?? Issue(new Installation { Email = rm.AuthenId });
                return Json(new AuthPhNumResponseModel
                {
                    GUID = installation.Guid,
                    IsInstallationVerificationRequired = !installation.IsVerified,
                    IsNumberExist = installation.PhoneNumber != null,
                    IsInfoVerified = installation.HasDetails,
                    IsScratchCardValid = installation.OwnDataSetId != 0,
                    RequestTime = DateTime.Now
                });
            });
            api.MapPost("authen/createaccount", (CreateAccountRequestModel rm) =>
            {
                var installation = Installations.Values.FirstOrDefault(x => x.ComputerName == null && x.Email == rm.Email);
                if (installation == null)
                {
                    return Json(new CreateAccountResponseModel { IsValid = false, Error = "No account has this email address." });
                }
                installation.PhoneNumber = rm.PhoneNumber ?? "";
                installation.HasDetails = true;
                return Json(new CreateAccountResponseModel { installationGuid = installation.Guid, IsInstallationVerificationRequired = !installation.IsVerified });
            });
            api.MapPost("authen/sendverificationemail", (EmailVerificationRequestModel rm, HttpRequest request) =>
            {
                Installation installation;
                if (!Installations.TryGetValue(rm.guid, out installation))
                {
                    return Json(new EmailVerificationResponseModel { IsValid = false, Error = "This installation is not registered." });
                }
                Console.WriteLine("Verification link for {0}: {1}://{2}/api/authen/verifyemail/{3}", installation.Email, request.Scheme, request.Host, installation.Guid);
                return Json(new EmailVerificationResponseModel { IsEmailSent = true });
            });
            api.MapGet("authen/verifyemail/{guid}", (Guid guid) =>
            {
                Installation installation;
                if (!Installations.TryGetValue(guid, out installation))
                {
                    return Results.NotFound("This link is not valid.");
                }
                installation.IsVerified = true;
                return Results.Text("Your email address is verified.");
            });
            #endregion

            #region Billing
            api.MapPost("scratchcard/validatescratchcard", (ScratchCardRequestModel rm) => ScratchCard(rm, false));
            api.MapPost("scratchcard/subscribedscratchcard", (ScratchCardRequestModel rm) => ScratchCard(rm, true));
            #endregion

            #region Data and ads
            api.MapGet("data/getalldataset/{appId}", (int appId) => Json(new AllDataSetResponseModel
            {
                CollectionOfDataSet = FreeDataSets().Select(x => new DataSetModel
                {
                    DataSetId = x.Key,
                    DataSetName = x.Value,
                    DataSubsets = ReadDataSet(x.Key).DataSubsets.Select(s => new DataSetModel { DataSetId = s.DataSubsetId, DataSetName = s.DataSubsetName }).ToList()
                }).ToList()
            }));
            api.MapPost("download/downloaddataset", (DataRequestModel rm) =>
            {
                Installation installation;
                if (!Installations.TryGetValue(rm.GUID, out installation))
                {
                    return Json(new TokenResponseModel(false, "This installation is not registered."));
                }
                var dataSetId = rm.DatasetID == 0 ? installation.OwnDataSetId : rm.DatasetID;
                if (dataSetId == 0 || (rm.DatasetID != 0 && !FreeDataSets().ContainsKey(dataSetId)))
                {
                    return Json(new TokenResponseModel(false, "This data set is not available to this installation."));
                }
                var token = Guid.NewGuid().ToString("N");
                Tokens[token] = dataSetId;
                installation.LastDataSetId = dataSetId;
                return Json(new TokenResponseModel(true, null, DateTime.Now, token, DateTime.Today.AddYears(1)));
            });
            api.MapGet("download/downloadontoken/{token}", (string token) =>
            {
                int dataSetId;
                if (!Tokens.TryRemove(token, out dataSetId) || !File.Exists(DataSetFile(dataSetId)))
                {
                    return Results.NotFound();
                }
                var data = ReadDataSet(dataSetId);
                EncryptCategoryNames(data);
                var json = Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(data));
                using (var output = new MemoryStream())
                {
                    using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                    {
                        gzip.Write(json, 0, json.Length);
                    }
                    return Results.File(output.ToArray(), "application/x-gzip");
                }
            });
            api.MapGet("ads/adsDownload/{email}", (string email) =>
            {
                var installation = Installations.Values.LastOrDefault(x => x.Email == email && x.LastDataSetId != 0);
                if (installation == null || !File.Exists(DataSetFile(installation.LastDataSetId)))
                {
                    return Results.NotFound();
                }
                using (var output = new MemoryStream())
                {
                    using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
                    {
                        foreach (var fileName in ReadDataSet(installation.LastDataSetId).AdBrands.Select(x => x.FileName).Distinct())
                        {
                            zip.CreateEntryFromFile(Path.Combine(DataFolder, fileName), fileName);
                        }
                    }
                    return Results.File(output.ToArray(), "application/zip");
                }
            });
            api.MapGet("Download/GetDownloadTime", () => Json(new DataDownloadTimeModel { DownloadTime = DateTime.Now }));
            api.MapPost("update/isupdateavailable", (IsUpdateAvailableRequestModel rm) =>
            {
                Installation installation;
                if (!Installations.TryGetValue(rm.InstallationGuid, out installation))
                {
                    return Json(new IsUpdateAvailableResponseModel(true, "This installation is no longer registered.", false, false));
                }
                var isUpdateAvailable = File.GetLastWriteTimeUtc(DataSetFile(installation.LastDataSetId)) > rm.LastDateModified.ToUniversalTime();
                return Json(new IsUpdateAvailableResponseModel(true, null, isUpdateAvailable, true, !installation.IsVerified, DateTime.Now) { ExpiryDate = DateTime.Today.AddYears(1) });
            });
            #endregion

            #region Local server
            api.MapPost("authen/register", (RegisterTerminalRequestModel rm) =>
            {
                if (!IsLocalServerCode(rm.ServerAuthenCode))
                {
                    return Json(new RegisterTerminalResponseModel(true, "The authentication code is not correct.", false));
                }
                var terminal = FindTerminal(rm) ?? Issue(new Installation
                {
                    ComputerName = rm.ComputerName,
                    Email = _settings["LocalServer:Email"],
                    IsVerified = true,
                    HasDetails = true,
                    OwnDataSetId = int.Parse(_settings["LocalServer:DataSetId"])
                });
                return Json(new RegisterTerminalResponseModel(true, null, true, terminal.Guid, terminal.Email, DateTime.Now));
            });
            api.MapPost("authen/unregister", (UnregisterTerminalRequestModel rm) =>
            {
                var terminal = IsLocalServerCode(rm.ServerAuthenCode) ? FindTerminal(rm) : null;
                if (terminal == null)
                {
                    return Json(new UnregisterTerminalResponseModel(false, "This terminal is not registered."));
                }
                Installation removed;
                Installations.TryRemove(terminal.Guid, out removed);
                return Json(new UnregisterTerminalResponseModel());
            });
            #endregion

            return app;
        }

        private static Installation Issue(Installation installation)
        {
            Installations[installation.Guid] = installation;
            return installation;
        }

        private static Installation FindTerminal(RegisterTerminalRequestModel rm)
        {
            return Installations.Values.FirstOrDefault(x => x.ComputerName == rm.ComputerName);
        }

        /// <summary>
        /// The terminal sends the code hashed as HashProvider hashes it.
        /// </summary>
        private static bool IsLocalServerCode(string serverAuthenCode)
        {
            return new HashProvider().HashPassword(_settings["LocalServer:AuthenCode"]) == serverAuthenCode;
        }

        private static IResult ScratchCard(ScratchCardRequestModel rm, bool isSubscribeRequest)
        {
            Installation installation;
            int dataSetId;
            if (!Installations.TryGetValue(rm.InstallationGuid, out installation) || rm.CardNumber == null || !PaidCards.TryGetValue(rm.CardNumber, out dataSetId))
            {
                return Json(new ScratchCardResponseModel { IsValid = false, Error = "This scratch card is not valid or has not been paid for." });
            }
            if (isSubscribeRequest)
            {
                installation.OwnDataSetId = dataSetId;
            }
            return Json(new ScratchCardResponseModel { ExpiryDate = DateTime.Today.AddYears(1), IsInstallationVerificationRequired = !installation.IsVerified });
        }

        private static Dictionary<int, string> FreeDataSets()
        {
            return _settings.GetSection("FreeDataSets").GetChildren().ToDictionary(x => int.Parse(x["DataSetId"]), x => x["DataSetName"]);
        }

        private static JsonDataModel ReadDataSet(int dataSetId)
        {
            return JsonConvert.DeserializeObject<JsonDataModel>(File.ReadAllText(DataSetFile(dataSetId)));
        }

        /// <summary>
        /// Encrypts each category name as CryptographyManager.Decrypt reads it: the Base64 IV, then
        /// the Base64 AES-CBC cipher text, under the key of the seed that the program's
        /// Database.GetSeed takes from the highest InteractionMaster.
        /// </summary>
        private static void EncryptCategoryNames(JsonDataModel data)
        {
            var seed = data.InteractionMasters.OrderByDescending(x => x.InteractionMasterId).First().Severity;
            if (seed.Length > 24)
            {
                seed = Encoding.UTF8.GetString(Convert.FromBase64String(seed.Substring(0, 24)));
            }
            using (var aes = Aes.Create())
            {
                aes.Key = CryptographyManager.GenerateKey(seed);
                foreach (var category in data.Categories)
                {
                    aes.GenerateIV();
                    var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(category.b), aes.IV, PaddingMode.ISO10126);
                    category.b = Convert.ToBase64String(aes.IV) + Convert.ToBase64String(cipher);
                }
            }
        }

        private static IResult Json(object response)
        {
            return Results.Text(JsonConvert.SerializeObject(response), "application/json");
        }
    }
}
