/*
 * Checks a scratch-card subscription code locally, then posts it to the server and turns the
 * result into an ActionToPerform that tells the caller what to do next. SubscribeCardNumber first
 * checks the code held since construction against a fourteen-digit format. If the device id on
 * AppProfileManager is still null it fetches it, then builds the request from the shared profile
 * values. The same method serves two steps: with isSubscribeRequest false it calls the validate
 * endpoint and answers Subscribe, and with true it calls the subscribe endpoint, stores the
 * returned expiry date on the profile and answers Download. Format errors, HTTP error statuses,
 * unreadable responses, server-side rejections and exceptions raised while sending or reading each
 * end as ReportError with a message.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using CynoTo.WebApiModels;

namespace CynoTo.Desktop.BLL.WebApiManagers
{
    /// <summary>
    /// Holds one subscription code per instance, so SubscribeCardNumber can be called twice on the
    /// same instance, first with false to validate and then with true to subscribe.
    /// </summary>
    public class SubscriptionManager
    {
        /// <summary>
        /// The code as entered; it is checked by ValidateCardNumber on each SubscribeCardNumber
        /// call and sent unchanged as CardNumber, so surrounding spaces are not trimmed and fail
        /// the format check.
        /// </summary>
        public string _subscriptionCode;

        public SubscriptionManager(string subscriptionCode)
        {
            _subscriptionCode = subscriptionCode;
        }

        /// <summary>
        /// Subscribe attempts to register a subscription code that has 
        /// been entered by the app-user.
        /// If the api responds that the code is valid and has been used, 
        /// the caller is told to download a data set.
        /// If some error occurs e.g. network error, invalid code, 
        /// IP address etc, the method acts accordingly.
        /// </summary>
        /// <param name="isSubscribeRequest"></param>
        /// <returns></returns>
        public async System.Threading.Tasks.Task<ActionToPerform> SubscribeCardNumber(bool isSubscribeRequest)
        {
            // Starts as success with no action; each return path below overwrites it through
            // SetAction.
            var action = new ActionToPerform(true, string.Empty, ActionType.None);
            // The format check runs before any device-id or network work, so an empty or malformed
            // code returns ReportError without sending a request.
            var r = ValidateCardNumber(_subscriptionCode);

            if (!r.IsSuccesful)
            {
                action.SetAction(false, r.Reason, ActionType.ReportError);
                return action;
            }

            // The device id is fetched only when not yet known, because it is copied into the
            // request a few lines below.
            if (AppProfileManager.DeviceId == null) await AppProfileManager.GetDeviceIdAsync();

            var rm = new ScratchCardRequestModel();
            rm.ApplicationId = AppProfileManager.ApplicationId;
            rm.DeviceIdentifier = AppProfileManager.DeviceId;
            rm.InstallationGuid = AppProfileManager.Guid;
            rm.CardNumber = _subscriptionCode;
            var json = JsonConvert.SerializeObject(rm);
            var stringContent = new StringContent(json);

            using (var httpClient = new HttpClient())
            {
                try
                {
                    httpClient.BaseAddress = AppProfileManager.ServerRootUrl;
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                    stringContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    string url;

                    // The flag picks the step: false only validates the card and true subscribes
                    // it, and the matching success actions further down are Subscribe and
                    // Download.
                    if (isSubscribeRequest)
                    {
                        url = "scratchcard/subscribedscratchcard";
                    }
                    else
                    {
                        url = "scratchcard/validatescratchcard";
                    }

                    var response = await httpClient.PostAsync(url, stringContent);

                    using (var responseMessage = response)
                    {
                        // For a non-success status the raw reason phrase is reported, except that
                        // statuses HttpValidator treats as server errors have their phrase passed
                        // through GetError first.
                        if (!responseMessage.IsSuccessStatusCode)
                        {
                            var httpValidator = new HttpValidator();
                            var error = responseMessage.ReasonPhrase;

                            if (httpValidator.IsServerError(responseMessage.StatusCode))
                            {
                                error = httpValidator.GetError(responseMessage.ReasonPhrase, true);
                            }

                            action.SetAction(false, error, ActionType.ReportError);
                            return action;
                        }

                        ScratchCardResponseModel serverResponse;

                        // Malformed JSON is caught here, so it yields a fixed message instead of
                        // reaching the outer catch, which builds its message from the exception
                        // text.
                        try
                        {
                            var resultJsonData = await responseMessage.Content.ReadAsStringAsync();
                            serverResponse = JsonConvert.DeserializeObject<ScratchCardResponseModel>(resultJsonData);
                        }
                        catch (Exception)
                        {
                            action.SetAction(false, "An error occured while processing the response from the server.", ActionType.ReportError);
                            return action;
                        }

                        // A null result, as from a body of 'null', makes this line throw, and the
                        // outer catch then reports it.
                        if (serverResponse.IsValid)
                        {
                            // Copied on both valid branches, so the caller learns whether
                            // installation verification is needed whichever step ran.
                            action.IsVerificationRequired = serverResponse.IsInstallationVerificationRequired;

                            if (!isSubscribeRequest)
                            {
                                action.SetAction(true, string.Empty, ActionType.Subscribe);
                            }
                            else
                            {
                                action.SetAction(true, string.Empty, ActionType.Download);

                                // Only the subscribe step records the expiry date, and SetProfile
                                // is called after it is assigned.
                                AppProfileManager.SubscriptionExpiryDate = serverResponse.ExpiryDate;
                                AppProfileManager.SetProfile();
                            }
                        }
                        else
                        {
                            // The server judged the card invalid, and its own error text is passed
                            // on as the message.
                            action.SetAction(false, serverResponse.Error, ActionType.ReportError);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures while sending or reading, such as an unreachable server or
                    // a null response; the exception message goes through GetError with false, not
                    // true as for server statuses.
                    var httpValidator = new HttpValidator();
                    action.SetAction(false, httpValidator.GetError(ex.Message, false), ActionType.ReportError);
                }
            }

            return action;
        }


        /// <summary>
        /// Validates the format of the subscription code
        /// </summary>
        /// <param name="cardNumber"></param>
        /// <returns></returns>
        private FuncResult ValidateCardNumber(string cardNumber)
        {
            // Returns a FuncResult whose Reason carries the user-facing message on failure;
            // SubscribeCardNumber copies that Reason into the ReportError action.
            var r = new FuncResult();

            // Null and empty input get their own prompt, distinct from the malformed-code message.
            if (string.IsNullOrEmpty(cardNumber))
            {
                r.Failure("Please enter a scratch card number.");
                return r;
            }

            try
            {
                //pattern matching string
                var valid = Regex.IsMatch(cardNumber, @"^[0-9]{14}$", RegexOptions.IgnoreCase);

                // The pattern requires exactly fourteen digits and nothing else: '12345678901234'
                // passes, while a 13-digit string or one containing spaces or dashes fails.
                if (valid)
                {
                    r.Success();
                    return r;
                }
                else
                {
                    r.Failure("Please provide a valid scratch card number.");
                    return r;
                }
            }
            catch (Exception)
            {
                // An exception from the regex call yields a failure whose reason is the bare word
                // Exception.
                r.Failure("Exception");
                return r;
            }
        }
    }
}
