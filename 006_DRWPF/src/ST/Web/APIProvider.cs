/*
 * Wraps the app's calls to the web service: error reporting, licence activation, session start,
 * ping and end, message fetching and update checks. Each call goes through WebRequests, and its
 * reply is reduced to a result value. Most methods catch exceptions and turn them into a failure
 * code, singling out a connection failure wrapped in HttpRequestException. The
 * AuthenticationResult from TryStartSessionAsync can be wrapped in AuthenticationSession, whose
 * timing properties the ping checks before sending the session token. AuthorisedAPIProvider only
 * adds a stored IAuthorisationManager to the base provider.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using AppAndSiteShared;
using AppAndSiteShared.ApiV2;
using System.Windows;
using static AppAndSiteShared.ApiV2.Updates.Constants;
using AppAndSiteShared.ApiV2.Updates;
using System.Globalization;

namespace ST.Web
{
    public class APIProvider : IAPIProvider
    {
        private readonly Guid appId;
        private readonly AppAndSiteShared.Version pritezoVersion;

        /// <summary>
        /// Passed to APIPaths.GetUpdateInfo_Absolute each time update info is requested.
        /// </summary>
        private readonly Random r = new Random();

        public APIProvider(Guid appId_, AppAndSiteShared.Version pritezoVersion_)
        {
            this.appId = appId_;
            pritezoVersion = pritezoVersion_;
        }

        /// <summary>
        /// Sends the error text with the app id as a key/value pair and returns true only for 200
        /// OK. Exceptions from the request are not caught here and reach the caller.
        /// </summary>
        public async Task<bool> ReportError(string errorDetails)
        {
            var resp = await WebRequests.PostAsync("https://notation-service.example/app-api/v2/report-error",
                errorDetails,
                new[] { new KeyValuePair<string,string>("appId", appId.ToString()) });

            return (resp.StatusCode == HttpStatusCode.OK);
        }

        public async Task<(ActivationResponse response, string authToken)> 
            TryActivateAsync(string userEmail, string password, string licenseKey)
        {
            try
            {
                // Empty credentials are rejected before any request is made, and a licence key
                // that does not parse as a GUID gives BadKeyOrUserName.
                if (string.IsNullOrEmpty(userEmail) ||
                    string.IsNullOrEmpty(password))
                    return (ActivationResponse.InvalidLogin, null);

                if (!Guid.TryParse(licenseKey, out Guid keyGuid))
                    return (ActivationResponse.BadKeyOrUserName, null);

                var req = new ActivationInfo()
                {
                    AppId = appId,
                    Password = password,
                    ProductKey = keyGuid,
                    Username = userEmail,
                    Version = pritezoVersion,
                }.ToBinary();

                var response = await WebRequests.PostReadResponseAsync("https://notation-service.example/app-api/v2/activate", req);
                var content = response.content;

                // On 200 OK the response body itself is returned as the auth token. Otherwise the
                // body is read as an invariant-culture integer and cast to ActivationResponse only
                // if the enum defines that value. A non-numeric body or an undefined number gives
                // InternalError.
                if (content != null)
                {
                    if (response.statusCode == HttpStatusCode.OK)
                        return (ActivationResponse.Success, content);

                    if (int.TryParse(content, 
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int intVal) && Enum.IsDefined(typeof(ActivationResponse), intVal))
                        return ((ActivationResponse)intVal, null);
                }
                return (ActivationResponse.InternalError, null);

            //nonexistent url is a special case
            } catch (HttpRequestException e) when (e.InnerException is WebException we &&
                we.Status == WebExceptionStatus.ConnectFailure)
            {
                // Only a WebException with ConnectFailure as the inner exception maps to
                // ClientError_CannotConnect. Every other exception, including other
                // HttpRequestException causes, gives ClientError_Unknown.
                return (ActivationResponse.ClientError_CannotConnect, null);
            } catch
            {
                return (ActivationResponse.ClientError_Unknown, null);
            }
        }

        public async Task<AppAndSiteShared.ApiV2.AuthenticationResult> TryStartSessionAsync(string appPassword, bool bumpOffAnyExistingSession = false)
        {
            try
            {
                var req = new GetSessionTokenInfo()
                { AppId = appId, AppPassword = appPassword, BumpAnyOtherSession = bumpOffAnyExistingSession };

                var apiPath = "https://notation-service.example/app-api/v2/get-session-token";
                //just retry if there are any internal server errors - should never happen hopefully
                for (int i = 0; i < 4; i++)
                {
                    // There are at most four attempts. A body that TryReadBinary cannot parse is
                    // retried, and four such failures fall through to the Unknown result. Any
                    // parsed result is returned as it is, whatever its ResultCode.
                    var response = await WebRequests.PostReadResponseBinaryAsync(apiPath, req.ToBinary());

                    if (AppAndSiteShared.ApiV2.AuthenticationResult.TryReadBinary(response.content, out var authResult))
                        return authResult;
                }
            } catch (HttpRequestException e) when (e.InnerException is WebException we &&
                (we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure))
            {
                // Here a NameResolutionFailure also counts as unreachable, unlike in activation,
                // ping and end.
                return new AppAndSiteShared.ApiV2.AuthenticationResult()
                {
                    ResultCode = AppAndSiteShared.ApiV2.AuthenticationResult.AuthenticationResultCode.ClientError_CannotConnect
                };
            } catch {
                //ignored - unknown error
            }
            //worst case, send this back
            return new AppAndSiteShared.ApiV2.AuthenticationResult()
            {
                ResultCode = AppAndSiteShared.ApiV2.AuthenticationResult.AuthenticationResultCode.Unknown
            }; 
        }

        public async Task<TryPingResult> TryPingSessionAsync(AuthenticationSession authSession)
        {
            if (authSession == null)
                return TryPingResult.Failed_NewSessionNeeded;

            try
            {
                //try this before giving up
                for (int i = 0; i < 4; i++)
                {
                    // Validity is checked on every pass, so a session that expires between retries
                    // stops retrying and reports that a new session is needed.
                    if (authSession.IsValid)
                    {
                        var ping = new SessionPingInfo(authSession.request.AuthToken, DateTime.UtcNow);
                        var apiPath = "https://notation-service.example/app-api/v2/ping-session";
                        var pingResult = await WebRequests.PostAsync(apiPath, ping.Serialise());

                        // Only 401 gives Failed_NewSessionNeeded. 500 and every other code except
                        // 200 loop again, and after four attempts the method returns
                        // Failed_UnknownIssue.
                        switch (pingResult.StatusCode)
                        {
                            case HttpStatusCode.InternalServerError: //? try again
                                continue;
                            case HttpStatusCode.OK: //success
                                return TryPingResult.OK;
                            case HttpStatusCode.Unauthorized:
                                return TryPingResult.Failed_NewSessionNeeded;
                            default: // anything else, try again?
                                continue;
                        }
                    }
                    else
                        return TryPingResult.Failed_NewSessionNeeded;
                }
            }
            catch (HttpRequestException e) when (e.InnerException is WebException we && we.Status == WebExceptionStatus.ConnectFailure)
            {
                return TryPingResult.Failed_ServerUnreachable;
            }
            catch
            {
            }
            return TryPingResult.Failed_UnknownIssue;
        }

        public async Task<TryPingResult> TryEndSessionAsync(AuthenticationSession authSession)
        {
            if (authSession == null)
                return TryPingResult.Failed_NewSessionNeeded;

            try
            {
                //try this before giving up
                for (int i = 0; i < 4; i++)
                {
                    // The token is sent whether or not the session is still valid locally. The
                    // break below leaves only the switch, so any code other than 200 or 401 loops
                    // for up to four attempts.
                    var ping = new SessionPingInfo(authSession.request.AuthToken, DateTime.UtcNow);
                    var apiPath = "https://notation-service.example/app-api/v2/end-session";
                    var pingResult = await WebRequests.PostAsync(apiPath, ping.Serialise());

                    switch (pingResult.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized://that's fine, it's already invalidated
                        case HttpStatusCode.OK: //success
                            return TryPingResult.OK;
                        case HttpStatusCode.InternalServerError: //? try again
                        default:
                            break;
                    }
                }
            }
            catch (HttpRequestException e) when (e.InnerException is WebException we && we.Status == WebExceptionStatus.ConnectFailure)
            {
                return TryPingResult.Failed_ServerUnreachable;
            }
            catch
            {
            }
            return TryPingResult.Failed_UnknownIssue;
        }
        public async Task<List<AppAndSiteShared.Messaging.ApplicationMessageInfo>> TryGetAppMessagesAsync()
        {
            try
            {
                // Both a thrown exception and a null list become an empty list, so this method
                // never returns null.
                return
                    (await GetMessagesAsync(appId)).Item2
                    ?? new List<AppAndSiteShared.Messaging.ApplicationMessageInfo>();
            }
            catch { return new List<AppAndSiteShared.Messaging.ApplicationMessageInfo>(); }
        }

        private static async Task<(HttpStatusCode, List<AppAndSiteShared.Messaging.ApplicationMessageInfo> messages)>
            GetMessagesAsync(Guid appId)
        {
            // Uses the /lite endpoint and sends a fixed version string rather than pritezoVersion.
            var result = await WebRequests.GetAsync("https://notation-service.example/app-api/v2/get-messages" + "/lite",
                new[] {
                    new KeyValuePair<string, string>("appId", appId.ToString()),
                    new KeyValuePair<string, string>("pritezo-version", "1.3.0.3")
                });

            // A 200 whose XML cannot be deserialised is reported as InternalServerError with no
            // list, and any other status is passed through with null.
            if (result.statusCode == HttpStatusCode.OK)
            {
                if (AppAndSiteShared.Messaging.ApplicationMessageInfo.TryDeserialiseXML(result.content, out var xmlRoot,
                    out var messages))
                {
                    return (result.statusCode, messages);
                }
                else
                    return (HttpStatusCode.InternalServerError, null);
            }
            //fallback
            return (result.statusCode, null);
        }

        public async Task<(bool requestOK, UpdateRequestResponse? response)> 
            GetUpdateInfoAsync(bool includeBinaryIfAvailable)
        {
            try
            {
                // The lambda clears the client's default headers before PrepareHeader adds the
                // version, app id and include-binary flag through the Add delegate.
                // GetUpdateRequest.TryReadResult then turns the response into the returned pair.
                var output = await WebRequests.GetAsync(
                    APIPaths.GetUpdateInfo_Absolute(r),
                    client =>
                    {
                        //prepare extra request headers
                        client.DefaultRequestHeaders.Clear();
                        GetUpdateRequest.PrepareHeader(client.DefaultRequestHeaders.Add, pritezoVersion, appId,
                            null, //we don't have/need a password anymore here
                            includeBinaryIfAvailable);
                    },
                    GetUpdateRequest.TryReadResult); //do the deserialisation
                return output;
            } catch
            {
                return (false, null);
            }
        }
    }
    /// <summary>
    /// Tracks timing for one authentication result. Both timestamps start at construction, in local
    /// time, and BecomesInvalid and NextPing add the server-given second counts to them. For
    /// example, with ReconnectBeforeInSeconds at 600, IsValid holds until 600 seconds after
    /// lastAuthSuccessful.
    /// </summary>
    public class AuthenticationSession
    {
        public DateTime lastAuthSuccessful = DateTime.Now;
        public DateTime lastAuthAttempted = DateTime.Now;

        public readonly AppAndSiteShared.ApiV2.AuthenticationResult request;

        public DateTime BecomesInvalid => lastAuthSuccessful.AddSeconds(request.ReconnectBeforeInSeconds);
        public DateTime NextPing => lastAuthAttempted.AddSeconds(request.CheckSessionInSeconds);

        public bool IsValid => DateTime.Now < BecomesInvalid;
        /// <summary>
        /// Nothing in this class changes either timestamp after construction, so IsPingDue and
        /// IsValid move only when the public fields are reassigned.
        /// </summary>
        public bool IsPingDue => DateTime.Now >= NextPing;

        public AuthenticationSession(AppAndSiteShared.ApiV2.AuthenticationResult r)
        {
            this.request = r;
        }
    }
    /// <summary>
    /// All requests come from the base class; the manager is only stored.
    /// </summary>
    public class AuthorisedAPIProvider : APIProvider, IAuthorisedAPIProvider
    {
        private readonly IAuthorisationManager authorisationManager;

        public AuthorisedAPIProvider(Guid appId_, AppAndSiteShared.Version pritezoVersion_,
            IAuthorisationManager authorisationManager) : base(appId_, pritezoVersion_)
        {
            this.authorisationManager = authorisationManager;
        }
    }
}
