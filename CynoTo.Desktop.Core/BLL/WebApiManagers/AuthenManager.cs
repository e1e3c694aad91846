/*
 * Drives the sign-in steps of the desktop program against the web API: LogInAsync, RegisterAsync,
 * SendVerificationRequest and CheckIsVerified each build a request model, send it through
 * PostAsync and turn the answer into an ActionToPerform that names the next step or carries an
 * error. RequestLogIn builds the login request that LogInAsync and CheckIsVerified share, and
 * SetNextStep turns its response into Register, Subscribe or Download. State passes between calls
 * through the static AppProfileManager. In this class only LogInAsync sets ServerRootUrl, which
 * PostAsync uses as its base address, and Email, which CheckIsVerified reuses;
 * SendVerificationRequest sends the Guid stored by login or registration. PostAsync turns HTTP,
 * parsing and network failures into a null result, and writes the error into the action it was
 * given.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CynoTo.Desktop.DataAccess;
using CynoTo.WebApiModels;

namespace CynoTo.Desktop.BLL.WebApiManagers
{
    public class AuthenManager
    {
        /// <summary>
        /// Logs the app-user in by email on the configured server.
        /// A new account is sent to register its details, an account
        /// without a valid scratch card to subscribe, any other to download.
        /// </summary>
        /// <param name="email"></param>
        /// <param name="isTosAgreed"></param>
        /// <returns></returns>
        public async Task<ActionToPerform> LogInAsync(string email, bool isTosAgreed)
        {
            // The action starts as a success with ActionType.None. Each path below either
            // overwrites it with SetAction or returns it as PostAsync left it after a failure.
            var action = new ActionToPerform(true, string.Empty, ActionType.None);

            if (string.IsNullOrWhiteSpace(email) || !isTosAgreed)
            {
                // When the email is missing and the terms are not agreed, only the email message
                // is reported, because the email check comes first.
                action.SetAction(false, string.IsNullOrWhiteSpace(email) ? "Please enter your email address." : "Please agree to the terms of service.", ActionType.ReportError);
                return action;
            }

            // The server root is read from config again on each login. If the configured value is
            // not an absolute URI, the Uri constructor throws here. That is outside PostAsync's
            // catch, so the exception reaches the caller instead of becoming a ReportError action.
            AppProfileManager.ServerRootUrl = new Uri(CynoToConfig.GetConfig(ConfigTitle.serverRootUrl));
            var serverResponse = await RequestLogIn(email.Trim(), action);

            if (serverResponse == null)
            {
                // A null response means PostAsync has already put the error into the action.
                return action;
            }

            // The profile is updated only after a valid response. It gets the same trimmed email
            // that was sent, so CheckIsVerified logs in with exactly this value.
            AppProfileManager.Email = email.Trim();
            AppProfileManager.Guid = serverResponse.GUID;
            AppProfileManager.SetProfile();
            SetNextStep(serverResponse, action);
            return action;
        }

        /// <summary>
        /// A new account is sent to register its details, an account without a valid scratch card
        /// to subscribe, any other to download.
        /// </summary>
        private static void SetNextStep(AuthPhNumResponseModel serverResponse, ActionToPerform action)
        {
            // The verification flag is copied whichever step is chosen below.
            action.IsVerificationRequired = serverResponse.IsInstallationVerificationRequired;

            // Example: IsNumberExist true and IsInfoVerified false gives Register. Both true with
            // IsScratchCardValid false gives Subscribe. All three true gives Download.
            if (!serverResponse.IsNumberExist || !serverResponse.IsInfoVerified)
            {
                action.SetAction(true, string.Empty, ActionType.Register);
            }
            else if (!serverResponse.IsScratchCardValid)
            {
                action.SetAction(true, string.Empty, ActionType.Subscribe);
            }
            else
            {
                action.SetAction(true, string.Empty, ActionType.Download);
            }
        }

        /// <summary>
        /// Registers the app-user's details for the installation.
        /// </summary>
        public async Task<ActionToPerform> RegisterAsync(string email, string profession, string firstName, string lastName, string phoneNumber)
        {
            var action = new ActionToPerform(true, string.Empty, ActionType.None);

            // The literal text "Profession*" counts as no selection, the same as an empty or
            // whitespace value.
            if (string.IsNullOrWhiteSpace(profession) || profession == "Profession*")
            {
                action.SetAction(false, "Please select your profession.", ActionType.ReportError);
                return action;
            }

            // The device id is fetched only when it is not yet known, as RequestLogIn does too.
            if (AppProfileManager.DeviceId == null) await AppProfileManager.GetDeviceIdAsync();

            var rm = new CreateAccountRequestModel
            {
                Email = email,
                Profession = profession,
                FirstName = firstName,
                LastName = lastName,
                PhoneNumber = phoneNumber,
                ApplicationId = AppProfileManager.ApplicationId,
                DeviceId = AppProfileManager.DeviceId
            };
            var serverResponse = await PostAsync<CreateAccountResponseModel>("authen/createaccount", rm, action);

            if (serverResponse != null)
            {
                // The installation guid returned by the server replaces the one stored at login
                // before the profile is saved.
                AppProfileManager.Guid = serverResponse.installationGuid;
                AppProfileManager.PhoneNumber = phoneNumber;
                AppProfileManager.SetProfile();
                action.IsVerificationRequired = serverResponse.IsInstallationVerificationRequired;
                // After a successful registration the next step is Subscribe, without looking at
                // any scratch card state.
                action.SetAction(true, string.Empty, ActionType.Subscribe);
            }

            return action;
        }

        /// <summary>
        /// Asks the server to send (or resend) the verification email of the installation.
        /// </summary>
        public async Task<ActionToPerform> SendVerificationRequest(bool isResend)
        {
            var action = new ActionToPerform(true, string.Empty, ActionType.None);
            // The request carries the Guid stored by LogInAsync or RegisterAsync.
            var rm = new EmailVerificationRequestModel { guid = AppProfileManager.Guid, IsResend = isResend };
            var serverResponse = await PostAsync<EmailVerificationResponseModel>("authen/sendverificationemail", rm, action);

            if (serverResponse != null)
            {
                // A response can pass PostAsync's IsValid check and still report that no email was
                // sent. That case becomes an error carrying the response's own Error text, and
                // IsVerificationSent stays unchanged.
                if (serverResponse.IsEmailSent)
                {
                    AppProfileManager.IsVerificationSent = true;
                    action.SetAction(true, string.Empty, ActionType.Verify);
                }
                else
                {
                    action.SetAction(false, serverResponse.Error, ActionType.ReportError);
                }
            }

            return action;
        }

        /// <summary>
        /// Logs in again with the saved email to learn whether its verification is done, and if
        /// so, which step comes next.
        /// </summary>
        public async Task<ActionToPerform> CheckIsVerified()
        {
            var action = new ActionToPerform(true, string.Empty, ActionType.None);
            // This reuses the email saved by LogInAsync and the ServerRootUrl it set. Unlike
            // LogInAsync, it stores nothing in the profile.
            var serverResponse = await RequestLogIn(AppProfileManager.Email, action);

            // While the server still requires verification, a fixed message replaces the next
            // step. Otherwise SetNextStep decides just as it does after a login.
            if (serverResponse != null && serverResponse.IsInstallationVerificationRequired)
            {
                action.SetAction(false, "Your email address has not been verified yet. Please follow the link in the verification email.", ActionType.ReportError);
            }
            else if (serverResponse != null)
            {
                SetNextStep(serverResponse, action);
            }

            return action;
        }

        private async Task<AuthPhNumResponseModel> RequestLogIn(string email, ActionToPerform action)
        {
            if (AppProfileManager.DeviceId == null) await AppProfileManager.GetDeviceIdAsync();

            var rm = new AuthPhNumRequestModel
            {
                ApplicationId = AppProfileManager.ApplicationId,
                AppVersion = AppProfileManager.ApplicationVersion,
                AuthenId = email,
                DeviceId = AppProfileManager.DeviceId,
                DeviceInfo = AppProfileManager.DeviceInfo
            };
            // The relative path is resolved against the HttpClient's BaseAddress in PostAsync.
            return await PostAsync<AuthPhNumResponseModel>("authen/login", rm, action);
        }

        /// <summary>
        /// Posts the request model as JSON and returns the server's valid response. On any failure
        /// it returns null and the action carries the error.
        /// </summary>
        private async Task<T> PostAsync<T>(string url, object requestModel, ActionToPerform action) where T : BaseResponseModel
        {
            var json = JsonConvert.SerializeObject(requestModel);
            // The request is serialized before any network work starts, so a failure here is not
            // caught below.
            var stringContent = new StringContent(json);

            // Each call creates its own HttpClient and disposes it when the call ends.
            using (var httpClient = new HttpClient())
            {
                try
                {
                    httpClient.BaseAddress = AppProfileManager.ServerRootUrl;
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                    // This replaces StringContent's default text/plain content type. The new
                    // header carries no charset parameter.
                    stringContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    using (var responseMessage = await httpClient.PostAsync(url, stringContent))
                    {
                        // For a non-success status the reason phrase becomes the message. For
                        // server errors it is first passed to HttpValidator.GetError with the flag
                        // true.
                        if (!responseMessage.IsSuccessStatusCode)
                        {
                            var httpValidator = new HttpValidator();
                            var error = responseMessage.ReasonPhrase;

                            if (httpValidator.IsServerError(responseMessage.StatusCode))
                            {
                                error = httpValidator.GetError(responseMessage.ReasonPhrase, true);
                            }

                            action.SetAction(false, error, ActionType.ReportError);
                            return null;
                        }

                        T serverResponse;

                        try
                        {
                            // Reading and parsing failures have their own catch, so they report a
                            // fixed message instead of the exception text that the outer catch
                            // would use.
                            var resultJsonData = await responseMessage.Content.ReadAsStringAsync();
                            serverResponse = JsonConvert.DeserializeObject<T>(resultJsonData);
                        }
                        catch (Exception)
                        {
                            action.SetAction(false, "An error occured while processing the response from the server.", ActionType.ReportError);
                            return null;
                        }

                        // A success status is not enough: the body's IsValid decides, and its
                        // Error becomes the message.
                        if (!serverResponse.IsValid)
                        {
                            action.SetAction(false, serverResponse.Error, ActionType.ReportError);
                            return null;
                        }

                        return serverResponse;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from sending the request end here, such as connection failures,
                    // timeouts and a missing base address. Their message goes through
                    // HttpValidator.GetError with the flag false.
                    var httpValidator = new HttpValidator();
                    action.SetAction(false, httpValidator.GetError(ex.Message, false), ActionType.ReportError);
                    return null;
                }
            }
        }
    }
}
