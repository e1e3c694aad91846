/*
 * Registers and unregisters this computer as a terminal of a server that the user names by IP
 * address and port, sending JSON POSTs to the authen endpoints. RegisterTerminal checks the
 * address and authentication code, builds the server root URL from the address and stores it on
 * AppProfileManager. On a registered answer it saves the returned email and GUID to the profile
 * and answers Download. UnregisterTerminal posts to that stored root URL, so it depends on a root
 * URL already being set, as RegisterTerminal does. Both fetch the device id when it is null, call
 * GetProfile(false) and copy profile values into the request. RegisterTerminal reports an
 * ActionToPerform and records the server's request time or marks it failed, while
 * UnregisterTerminal returns a FuncResult and calls Success only when the server answers valid.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using CynoTo.WebApiModels;

namespace CynoTo.Desktop.BLL.WebApiManagers
{
    /// <summary>
    /// Keeps no fields; everything it reads or produces goes through its arguments, its return
    /// value or AppProfileManager.
    /// </summary>
    public class TerminalManager
    {

        /// <summary>
        /// Request to register this terminal for 
        /// access to the application.
        /// </summary>
        /// <param name="serverIPAddress"></param>
        /// <param name="serverAuthenCode"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<ActionToPerform> RegisterTerminal(string serverIPAddress, string serverAuthenCode)
        {
            // Starts as success with no action; each later branch overwrites it.
            var action = new ActionToPerform(true, string.Empty, ActionType.None);
            var r = validateIPAddress(serverIPAddress);

            if (!r.IsSuccesful || string.IsNullOrWhiteSpace(serverAuthenCode))
            {
                // Sets the fields directly rather than through SetAction, and is the only path in
                // this method that sets IsInputValid to false.
                action.IsInputValid = false;
                action.Error = r.IsSuccesful ? "Please enter authentication code." : r.Reason;
                action.ActionDetail = ActionType.ReportError;
                return action;
            }

            serverIPAddress = serverIPAddress.Trim().Replace(" ", string.Empty);

            // The device id is fetched only when not yet known, since it goes into the request as
            // DeviceId.
            if (AppProfileManager.DeviceId == null)
            {
                await AppProfileManager.GetDeviceIdAsync();
            }

            // Called before the profile values below are copied into the request.
            AppProfileManager.GetProfile(false);
            // Besides identity, the request carries the last logged request time and whether it
            // was logged, and this method updates that state from the response.
            var rm = new RegisterTerminalRequestModel()
            {
                ComputerName = AppProfileManager.ComputerName,
                ApplicationId = AppProfileManager.ApplicationId,
                ServerAuthenCode = serverAuthenCode.Trim(),
                DeviceId = AppProfileManager.DeviceId,
                LastRequestTimeLogged = AppProfileManager.LastRequestTimeLogged,
                IsLastRequestTimeLogged = AppProfileManager.IsLastRequestTimeLogged,
                AppVersion = AppProfileManager.ApplicationVersion
            };

            var json = JsonConvert.SerializeObject(rm);
            var stringContent = new StringContent(json);
            RegisterTerminalResponseModel serverResponse = null;

            // A new HttpClient is created for each call and disposed when the using block ends,
            // together with the response.
            using (var httpClient = new HttpClient())
            {
                try
                {
                    AppProfileManager.ServerRootUrl = new Uri("http://" + serverIPAddress + "/api/");
                    httpClient.BaseAddress = AppProfileManager.ServerRootUrl;
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                    stringContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    using (var responseMessage = await httpClient.PostAsync("authen/register", stringContent))
                    {
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            var resultJsonData = await responseMessage.Content.ReadAsStringAsync();

                            // Deserializing and recording the server's request time share one try,
                            // so both a malformed body and a null result from a body of 'null'
                            // mark the logged time as failed and return ReportError.
                            try
                            {
                                serverResponse = JsonConvert.DeserializeObject<RegisterTerminalResponseModel>(resultJsonData);
                                AppProfileManager.UpdateRequestTime(serverResponse.RequestTime);
                            }
                            catch (Exception)
                            {
                                AppProfileManager.LastRequestTimeLoggedFailed();
                                var httpValidator = new HttpValidator();
                                action.SetAction(false, httpValidator.GetError("An error occured while processing the response from the server.", true), ActionType.ReportError);
                                return action;
                            }

                            // IsValid concerns the request as a whole; a valid response can still
                            // say the terminal was not registered.
                            if (serverResponse.IsValid)
                            {
                                // A valid response without registration keeps the success flag
                                // true but still yields ReportError with the server's message,
                                // whereas the invalid case below passes false.
                                if (!serverResponse.IsTerminalRegistered)
                                {
                                    // If terminal isn't registered
                                    // authentication code may be incorect
                                    action.SetAction(true, serverResponse.Error, ActionType.ReportError);
                                    return action;
                                }
                                else
                                {
                                    // Only a registered terminal stores the server's email and
                                    // GUID; the GUID later goes out as InstallationGuid in
                                    // SubscriptionManager's requests.
                                    AppProfileManager.Email = serverResponse.ServerEmail;
                                    AppProfileManager.Guid = serverResponse.GUID;
                                    AppProfileManager.SetProfile();

                                    action.SetAction(true, string.Empty, ActionType.Download);
                                }
                            }
                            else
                            {
                                action.SetAction(false, serverResponse.Error, ActionType.ReportError);
                            }
                        }
                        else
                        {
                            // Same status handling as in SubscriptionManager: the raw reason
                            // phrase unless HttpValidator counts the status as a server error; the
                            // logged request time is left untouched on this path.
                            var httpValidator = new HttpValidator();
                            var error = responseMessage.ReasonPhrase;

                            if (httpValidator.IsServerError(responseMessage.StatusCode))
                            {
                                error = httpValidator.GetError(responseMessage.ReasonPhrase, true);
                            }

                            action.SetAction(false, error, ActionType.ReportError);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The finally block sets the error on the action even if
                    // LastRequestTimeLoggedFailed throws; in that case the new exception still
                    // leaves the method after finally runs.
                    try
                    {
                        AppProfileManager.LastRequestTimeLoggedFailed();
                    }
                    finally
                    {
                        var error = ex.Message;
                        var httpValidator = new HttpValidator();
                        var completeError = httpValidator.GetError(error, false);
                        action.SetAction(false, completeError, ActionType.ReportError);
                    }
                }
            }

            return action;
        }


        /// <summary>
        /// Informs the server that the terminal has been 
        /// removed from the application.
        /// </summary>
        /// <param name="serverAuthenCode"></param>
        /// <param name="isDataDeleted"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<FuncResult> UnregisterTerminal(string serverAuthenCode, bool isDataDeleted)
        {
            // Unlike RegisterTerminal, nothing is validated and the authentication code is sent
            // untrimmed; isDataDeleted is passed straight into the request.
            var r = new FuncResult();

            if (AppProfileManager.DeviceId == null)
            {
                await AppProfileManager.GetDeviceIdAsync();
            }

            // Called before the profile values below are copied into the request.
            AppProfileManager.GetProfile(false);
            var rm = new UnregisterTerminalRequestModel()
            {
                ComputerName = AppProfileManager.ComputerName,
                ApplicationId = AppProfileManager.ApplicationId,
                ServerAuthenCode = serverAuthenCode,
                DeviceId = AppProfileManager.DeviceId,
                LastRequestTimeLogged = AppProfileManager.LastRequestTimeLogged,
                IsLastRequestTimeLogged = AppProfileManager.IsLastRequestTimeLogged,
                IsDataDeleted = isDataDeleted
            };

            var json = JsonConvert.SerializeObject(rm);

            var stringContent = new StringContent(json);
            UnregisterTerminalResponseModel serverResponse = null;

            using (var httpClient = new HttpClient())
            {
                try
                {
                    // Takes no address argument and uses the root URL stored on AppProfileManager,
                    // such as the one an earlier RegisterTerminal call set.
                    httpClient.BaseAddress = AppProfileManager.ServerRootUrl;
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                    stringContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                    using (var responseMessage = await httpClient.PostAsync("authen/unregister", stringContent))
                    {
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            var resultJsonData = await responseMessage.Content.ReadAsStringAsync();

                            // A deserialization failure records a failure and leaves
                            // serverResponse null, so the null check below does not overwrite that
                            // message.
                            try
                            {
                                serverResponse = JsonConvert.DeserializeObject<UnregisterTerminalResponseModel>(resultJsonData);
                            }
                            catch (Exception)
                            {
                                var httpValidator = new HttpValidator();
                                r.Failure(httpValidator.GetError("An error occured while processing the response from the server.", true));
                            }

                            // A body of 'null' also leaves serverResponse null; then neither
                            // Success nor Failure is called and r is returned as it was
                            // constructed.
                            if (serverResponse != null)
                            {
                                if (serverResponse.IsValid)
                                {
                                    r.Success();
                                }
                                else
                                {
                                    r.Failure(serverResponse.Error);
                                }
                            }
                        }
                        else
                        {
                            // Same status handling as RegisterTerminal: the raw reason phrase
                            // unless HttpValidator counts the status as a server error.
                            var httpValidator = new HttpValidator();
                            var error = responseMessage.ReasonPhrase;

                            if (httpValidator.IsServerError(responseMessage.StatusCode))
                            {
                                error = httpValidator.GetError(responseMessage.ReasonPhrase, true);
                            }

                            r.Failure(error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from sending or reading, such as an unreachable server or no
                    // usable root URL, becomes a failure; this method never touches the logged
                    // request time.
                    var error = ex.Message;
                    var httpValidator = new HttpValidator();
                    var completeError = httpValidator.GetError(error, false);
                    r.Failure(completeError);
                }
            }

            return r;
        }



        /// <summary>
        /// Checks only the shape 'address:port' without contacting anything; RegisterTerminal shows
        /// Reason to the user when it fails.
        /// </summary>
        private FuncResult validateIPAddress(string serverIPAddress)
        {
            var r = new FuncResult();
            // One message serves every failure, with an example address on its own line.
            var formatMessage = string.Format("Please enter a valid ip address and port number. E.g.{0}192.168.0.1:8080", Environment.NewLine);

            if (string.IsNullOrEmpty(serverIPAddress))
            {
                r.Failure(formatMessage);
                return r;
            }

            serverIPAddress = serverIPAddress.Trim().Replace(" ", string.Empty);
            var ss = serverIPAddress.Split(':');
            int port;
            IPAddress add;

            r.IsSuccesful = ss != null && ss.Length == 2
                        && IPAddress.TryParse(ss.ElementAtOrDefault(0), out add)
                        && (string.IsNullOrEmpty(ss.ElementAtOrDefault(1))
                        || int.TryParse(ss.ElementAtOrDefault(1), out port));

            // Reason is set only on failure, and then always to the same format message.
            if (!r.IsSuccesful)
            {
                r.Reason = formatMessage;
            }

            return r;
        }
    }
}
