/*
 * Talks to a JSON-over-HTTP backend for an inventory terminal: login and logout, synchronization
 * records, uploads of assets, cost centers, locations and images, and paged downloads of inventory
 * data, users, profile settings and languages. Each network call builds a URL from BaseUrl and a
 * Constants path, sends it over one shared HttpClient, reads the reply with App.Helper where a
 * body is expected, and wraps the outcome in a response object whose ApiResponse code comes from
 * HttpStatusCodeConverter or from the catch blocks. Most calls go through GetFromBackend,
 * PostToBackend or PatchToBackend, which on a 401 call RefreshToken once and then repeat the
 * request. Login and RefreshToken post straight on the client, so neither of them starts a refresh
 * itself. The token pair, the client id and the bearer header are state shared by all calls: Login
 * and SetAuthenticationToken replace them, and every automatic refresh reads them.
 */
using LorreDor.Communication.Interfaces;
using LorreDor.Data.Enums;
using LorreDor.Model.Comm.DTO;
using LorreDor.Model.Comm.DTO.PaginatedResponse;
using LorreDor.Model.Comm.Request;
using LorreDor.Model.Comm.Response;
using LorreDor.Model.DB;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LorreDor.Communication
{
    /// <summary>
    /// Implements IComService over REST. BaseUrl and SaveDeviceSetting are used here but not
    /// declared here, so they come from BaseService; every URL is plain string concatenation of
    /// BaseUrl and a Constants path, with no separator added between them.
    /// </summary>
    public class RestService : BaseService, IComService
    {
        /// <summary>
        /// GetType().Name gives the runtime class name, so on a RestService instance a tag such as
        /// TAG + ".GetUsers" logs as RestService.GetUsers, and a derived class would log under its
        /// own name.
        /// </summary>
        public override string TAG
        {
            get { return this.GetType().Name; }
        }

        /// <summary>
        /// Current bearer token, sent as the Token field of every refresh request; replaced only by
        /// the first constructor and by SetAuthenticationToken.
        /// </summary>
        private string _jwt { get; set; }
        /// <summary>
        /// Refresh token sent alongside _jwt to the refresh endpoint; it changes together with _jwt
        /// and is never changed alone.
        /// </summary>
        private string _refreshToken { get; set; }
        /// <summary>
        /// Client id that GetFromBackend, PostToBackend and PatchToBackend hand to RefreshToken on
        /// a 401; it is set by the first constructor and by a successful Login, and nowhere else.
        /// </summary>
        private string _clientId { get; set; }
        /// <summary>
        /// One HttpClient carries every request of this instance. The bearer header sits in its
        /// DefaultRequestHeaders, so a token change made by SetAuthenticationToken applies to all
        /// later requests, including the login and refresh posts.
        /// </summary>
        private HttpClient _client { get; set; }

        /// <summary>
        /// The tokens and client id given here are used for the first refresh. The client id is
        /// also the one sent with every automatic refresh until a login stores its own.
        /// </summary>
        public RestService(string url, string jwt, string refreshToken, string clientId)
        {            
            BaseUrl = url;
            _jwt = jwt;
            _refreshToken = refreshToken;
            _clientId = clientId;
            // The jwt argument is only stored here and is not put on the client. A call made
            // before the first login or refresh therefore carries no Authorization header; if the
            // server answers 401, the retry path refreshes with the stored pair and only then sets
            // the header.
            UpdateClient();
        }
        /// <summary>
        /// An instance built this way has no client id or tokens, so an automatic refresh sends
        /// null values until Login stores them.
        /// </summary>
        public RestService()
        {
            // No URL or tokens are set here, so BaseUrl keeps whatever value the base class holds,
            // and a refresh before Login sends null Token, RefreshToken and ClientId.
            UpdateClient();
        }

        /// <summary>
        /// Replaces _client with a new instance, so any bearer header held by a previous client is
        /// dropped; it is called only from the two constructors.
        /// </summary>
        private void UpdateClient()
        {
            _client = new HttpClient();
            // A request running longer than 30 seconds is cancelled with a TaskCanceledException
            // rather than an HttpRequestException, so the callers' general catch reports it as
            // UnhandledException, not ConnectionError.
            _client.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// Rest service support AD login
        /// </summary>
        public bool IsADLoginSupported()
        {
            // Fixed answer for this implementation; no server check is made.
            return true;
        }

        /// <summary>
        /// Attempts to login to the server
        /// </summary>
        /// <param name="username">User username</param>
        /// <param name="password">User password</param>
        /// <param name="clientId">Id of the terminarl</param>
        public async Task<LoginResponse> Login(string username, string password, string clientId)
        {
            LoginResponseDTO responseDTO = null;
            
            // Constants.ApiV2Login is appended to BaseUrl as is, so any slash between host and
            // path has to come from one of the two strings.
            string actualURL = BaseUrl + Constants.ApiV2Login;
            
            await App.Logger.Debug(TAG + ".CheckLogin", "User will login to " + actualURL);

            try
            {
                MemoryStream memoryStream = new MemoryStream();

                var requestData = new LoginModelDTO()
                {
                    Username = username,
                    Password = password,
                    ClientId = clientId
                };

                // Username, password and client id travel together in one JSON body; nothing goes
                // into the query string.
                App.Helper.SerializeJsonIntoStream(requestData, memoryStream);

                StreamContent content = new StreamContent(memoryStream);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                Uri loginUri = new Uri(actualURL);
                // Posted straight on _client instead of through PostToBackend, so a 401 here comes
                // back as an error and never starts a token refresh. Any bearer header left on the
                // client by an earlier session still rides along with this request.
                var response = await _client.PostAsync(loginUri, content);
                
                if (response.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".CheckLogin", "Login was successfull.");

                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    {
                        // The reply is deserialized only on a success code; the body of a failed
                        // login is never read.
                        responseDTO = App.Helper.Deserialize<LoginResponseDTO>(stream);
                    }
                    // On success the new tokens and the client id are stored, and the tokens put on
                    // the client, before the response is returned. Every later call then uses them.
                    _clientId = clientId;
                    // If the body deserialized to null, reading Token throws a
                    // NullReferenceException that the general catch turns into UnhandledException,
                    // and _clientId has by then already been replaced.
                    SetAuthenticationToken(responseDTO.Token, responseDTO.RefreshToken);
                    return LoginResponse.Success(responseDTO, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".CheckLogin", string.Format("Error logging user {0}. Response code was {1}.", username, response.StatusCode));

                    // Failure codes map through HttpStatusCodeConverter: 401 becomes Unauthorized,
                    // 403 becomes Forbidden, and a code outside the five mapped ones, such as 409,
                    // becomes Unknown.
                    return LoginResponse.Error(HttpStatusCodeConverter(response.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                // Connection failures such as an unresolved host or a refused socket arrive as
                // HttpRequestException and are reported as ConnectionError instead of being thrown
                // to the caller.
                await App.Logger.Error(TAG + ".CheckLogin", "Application was unable to connect to the internet", hre);

                return LoginResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".CheckLogin", "Unhandled exception occurred while logging in", e);

                // Everything else ends here, including deserialization errors and the 30-second
                // timeout, so Login never throws to its caller.
                return LoginResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Attempts to log out a device
        /// </summary>
        /// <param name="clientId">Id of the terminarl</param>
        public async Task<NoContentResponse> LogoutDevice(string clientId)
        {
            await App.Logger.Debug(TAG + ".LogoutDevice", "Logout terminal with serial " + clientId);

            string actualURL = BaseUrl + Constants.ApiV2Logout;

            try
            {
                // The body carries the clientId argument, while a 401 retry inside PostToBackend
                // refreshes with the stored _clientId, which may be a different value.
                var requestModel = new Model.Comm.Request.LogoutRequestModel()
                {
                    ClientId = clientId
                };

                // Goes through PostToBackend, so an expired token is refreshed once and the logout
                // posted a second time with a freshly serialized body.
                var response = await PostToBackend(actualURL, requestModel);

                if (response.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".LogoutDevice", "Terminal was successfully logged out");

                    // The reply body is not read. A successful logout leaves the stored tokens,
                    // the client id and the bearer header of this instance unchanged.
                    return NoContentResponse.Success(ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".LogoutDevice", string.Format("Error logging out termianal. Response code was {0}.", response.StatusCode));

                    return NoContentResponse.Error(HttpStatusCodeConverter(response.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".LogoutDevice", "Application was unable to connect to the internet", hre);

                return NoContentResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".LogoutDevice", "Unhandled exception occurred logging out terminal", e);

                return NoContentResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Fetches and returns the last successful sync
        /// </summary>
        public async Task<SynchronizationResponse> GetLastSuccessfulSync(string terminalId)
        {
            await App.Logger.Debug(TAG + ".GetLastSuccessfulSync", "Get last successful synchronization for terminal: " + terminalId + ".");

            // terminalId is inserted without URL escaping; for a terminal id T1 the URL is BaseUrl
            // + ApiV2Synchronization + "/terminal/T1/last".
            string url = BaseUrl + Constants.ApiV2Synchronization + "/terminal/" + terminalId + "/last";
            SynchronizationDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetLastSuccessfulSync", "Last successful synchronization was successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        // The whole body becomes one SynchronizationDTO; a non-JSON body throws
                        // here and is reported as UnhandledException.
                        data = App.Helper.Deserialize<SynchronizationDTO>(stream);
                    }

                    return SynchronizationResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetLastSuccessfulSync", string.Format("Error retrieving last successful synchronization. Response code was {0}.", resp.StatusCode));

                    // A 404 maps to NotFound through HttpStatusCodeConverter, and the body of a
                    // failed reply is not read.
                    return SynchronizationResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetLastSuccessfulSync", "Application was unable to connect to the internet", hre);

                return SynchronizationResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetLastSuccessfulSync", "Unhandled exception occurred retrieving last successful synchronization", e);

                return SynchronizationResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Starts a new synchronization entry
        /// </summary>
        /// <param name="terminalId">Id of the terminal requesting syncronization</param>
        /// <returns>SynchronizationDTO</returns>
        public async Task<SynchronizationResponse> StartNewSynchronization(string terminalId)
        {
            await App.Logger.Debug(TAG + ".StartNewSynchronization", "Start new synchronization entry for terminal: " + terminalId + ".");

            // Same path as GetLastSuccessfulSync without the trailing "/last", sent as a POST so
            // the server creates the entry and returns it.
            string url = BaseUrl + Constants.ApiV2Synchronization + "/terminal/" + terminalId;
            SynchronizationDTO data = null;

            try
            {
                // With null content PostToBackend sends an empty body that still carries the
                // application/json content type.
                var resp = await PostToBackend(url, null);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".StartNewSynchronization", "New synchronization entry was successfully created.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        data = App.Helper.Deserialize<SynchronizationDTO>(stream);
                    }

                    return SynchronizationResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    // Only a 400 is inspected further. Its body is read as text, and the test is
                    // an ordinal, case-sensitive substring search, so any body containing the word
                    // InvalidLicense matches, wherever it appears.
                    if (resp.StatusCode == HttpStatusCode.BadRequest)
                    {
                        var errorContent = await resp.Content.ReadAsStringAsync();
                        if (errorContent.Contains("InvalidLicense"))
                        {
                            // This return skips the debug log below, so an invalid-license reply
                            // leaves no log entry here.
                            return SynchronizationResponse.Error(ApiResponse.InvalidLicense);
                        }
                    }

                    await App.Logger.Debug(TAG + ".StartNewSynchronization", string.Format("Error creating new synchronization entry. Response code was {0}.", resp.StatusCode));

                    // A 400 without that marker falls through and yields BadRequest; other codes
                    // map as in every method.
                    return SynchronizationResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".StartNewSynchronization", "Application was unable to connect to the internet", hre);

                return SynchronizationResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".StartNewSynchronization", "Unhandled exception occurred creating new synchronization entry", e);

                return SynchronizationResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Sets the synchronizaionststus to transfered
        /// </summary>
        public async Task<SynchronizationResponse> SetSyncTransferedStatus(Guid synchronizationId)
        {
            await App.Logger.Debug(TAG + ".SetSyncTransferedStatus", "Change synchronization status to transfered");

            // The Guid is formatted in its default hyphenated form inside the path, giving BaseUrl
            // + ApiV2Synchronization + "/" + id + "/transfered".
            string url = string.Format("{0}{1}/{2}/transfered", BaseUrl, Constants.ApiV2Synchronization, synchronizationId);
            SynchronizationDTO data = null;

            try
            {
                // The one-argument overload forwards null, so this PATCH carries no body and no
                // content-type header.
                var resp = await PatchToBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".SetSyncTransferedStatus", "Synchronization status succesfully set to transfered.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        // The server answers with the updated synchronization entry, which is
                        // returned as data.
                        data = App.Helper.Deserialize<SynchronizationDTO>(stream);
                    }

                    return SynchronizationResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".ChangeSyncStatus", string.Format("Error changing sync entry. Response code was {0}.", resp.StatusCode));

                    return SynchronizationResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".ChangeSyncStatus", "Application was unable to connect to the internet", hre);

                return SynchronizationResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".ChangeSyncStatus", "Unhandled exception occurred changing sync entry", e);

                return SynchronizationResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Sets the status of the syncronization to finished
        /// </summary>
        public async Task<SynchronizationResponse> SetSyncFinishedStatus(Guid synchronizationId, Guid lastSyncUserId, string appVersion, string osVersion, string deviceModel)
        {
            await App.Logger.Debug(TAG + ".SetSyncTransferedStatus", "Change synchronization status to finished");

            // Same URL shape as the transfered call, ending in "/finished" instead.
            string url = string.Format("{0}{1}/{2}/finished", BaseUrl, Constants.ApiV2Synchronization, synchronizationId);

            // The device details travel in the PATCH body, with lastSyncUserId sent as
            // CurrentUserId; the request model is built outside the try, so a failure in it would
            // reach the caller directly.
            var requestModel = new MobileTerminalDetailsRequest()
            {
                AppVersion = appVersion,
                Model = deviceModel,
                OSVersion = osVersion,
                CurrentUserId = lastSyncUserId
            };

            SynchronizationDTO data = null;

            try
            {
                // Goes through the two-argument PatchToBackend overload, which serializes the
                // details again if a 401 forces a retry.
                var resp = await PatchToBackend(url, requestModel);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".SetSyncFinishedStatus", "Synchronization status succesfully set to finished.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        data = App.Helper.Deserialize<SynchronizationDTO>(stream);
                    }

                    return SynchronizationResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".ChangeSyncStatus", string.Format("Error changing sync entry. Response code was {0}.", resp.StatusCode));

                    return SynchronizationResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".ChangeSyncStatus", "Application was unable to connect to the internet", hre);

                return SynchronizationResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".ChangeSyncStatus", "Unhandled exception occurred changing sync entry", e);

                return SynchronizationResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Gets the status of the synchronization process
        /// </summary>
        public async Task<SynchronizationStatusResponse> GetSyncStatus(Guid synchronizationId)
        {
            await App.Logger.Debug(TAG + ".GetSyncStatus", string.Format("Getting synchronization status of syncId: {0}", synchronizationId));

            // Ends in "/status"; the reply is a SyncStatusDTO rather than the full
            // SynchronizationDTO the other synchronization calls return.
            string url = string.Format("{0}{1}/{2}/status", BaseUrl, Constants.ApiV2Synchronization, synchronizationId);
            SyncStatusDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetSyncStatus", "Synchronization status was successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        // The body becomes one SyncStatusDTO, which is returned as data on
                        // success.
                        data = App.Helper.Deserialize<SyncStatusDTO>(stream);
                    }

                    return SynchronizationStatusResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetSyncStatus", string.Format("Error getting synchronization status. Response code was {0}.", resp.StatusCode));

                    return SynchronizationStatusResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetSyncStatus", "Application was unable to connect to the internet", hre);

                return SynchronizationStatusResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetSyncStatus", "Unhandled exception occurred when getting synchronization status", e);

                return SynchronizationStatusResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// SyncronizePostAssets
        /// </summary>
        public async Task<SyncResponse> SyncPostAssets(PostAssetRequest requestModel)
        {
            // requestModel.SyncId is read before the try, so a null requestModel throws a
            // NullReferenceException straight to the caller instead of coming back as an error
            // response.
            await App.Logger.Debug(TAG + ".SyncPostAssets", string.Format("Post Inventory assets for Synchornizatio {0}", requestModel.SyncId));

            // SyncId selects the synchronization entry in the path, and only requestModel.Data is
            // sent as the body.
            var url = string.Format("{0}{1}/{2}/asset", BaseUrl, Constants.ApiV2Synchronization, requestModel.SyncId);

            try
            {
                var resp = await PostToBackend(url, requestModel.Data);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".SyncPostAssets", "Inventory assets were successfully sent to the serverr.");

                    // Success carries no data, because the reply body is never read.
                    return SyncResponse.Success(ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".SyncPostAssets", string.Format("Error sending inventory assets. Response code was {0}.", resp.StatusCode));

                    return SyncResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".SyncPostAssets", "Application was unable to connect to the internet", hre);

                return SyncResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".SyncPostAssets", "Unhandled exception occurred sending assets", e);

                return SyncResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Syncrhonizes the post cost centers.
        /// </summary>
        /// <param name="requestModel">Request model.</param>
        /// <returns>The post cost centers.</returns>
        public async Task<SyncResponse> SyncPostCostCenters(PostCostCenterRequest requestModel)
        {
            // As in SyncPostAssets, requestModel is read outside the try, so a null argument
            // throws to the caller.
            await App.Logger.Debug(TAG + ".SyncPostCostCenters", string.Format("Post Cost centers for Synchornizatio {0}", requestModel.SyncId));

            // Path ends in "/costcenter" under the given synchronization id, and only Data is
            // serialized as the body.
            var url = string.Format("{0}{1}/{2}/costcenter", BaseUrl, Constants.ApiV2Synchronization, requestModel.SyncId);

            try
            {
                var resp = await PostToBackend(url, requestModel.Data);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".SyncPostCostCenters", "Cost centers were successfully sent to the serverr.");

                    // Success carries no data, because the reply body is never read.
                    return SyncResponse.Success(ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".SyncPostCostCenters", string.Format("Error sending cost centers. Response code was {0}.", resp.StatusCode));

                    return SyncResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".SyncPostCostCenters", "Application was unable to connect to the internet", hre);

                return SyncResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".SyncPostCostCenters", "Unhandled exception occurred sending assets centers", e);

                return SyncResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Synchronizes the inventory locations
        /// </summary>
        public async Task<SyncResponse> SyncPostInventoryLocations(PostInventoryLocationRequest requestModel)
        {
            // requestModel is read before the try here too, so a null argument throws rather than
            // returning an error response.
            await App.Logger.Debug(TAG + ".SyncPostInventoryLocations", string.Format("Post Cost centers for Synchornizatio {0}", requestModel.SyncId));

            // Path ends in "/location"; the body is requestModel.Data alone.
            var url = string.Format("{0}{1}/{2}/location", BaseUrl, Constants.ApiV2Synchronization, requestModel.SyncId);

            try
            {
                var resp = await PostToBackend(url, requestModel.Data);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".SyncPostInventoryLocations", "Inventory locations were successfully sent to the serverr.");

                    // Success carries no data, because the reply body is never read.
                    return SyncResponse.Success(ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".SyncPostInventoryLocations", string.Format("Error sending inventory locations. Response code was {0}.", resp.StatusCode));

                    return SyncResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".SyncPostInventoryLocations", "Application was unable to connect to the internet", hre);

                return SyncResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".SyncPostInventoryLocations", "Unhandled exception occurred sending inventory locations", e);

                return SyncResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Gets the current active inventory
        /// </summary>
        public async Task<InventoryResponse> GetServersActiveInventory()
        {
            await App.Logger.Debug(TAG + ".GetServersActiveInventory", "Get current active inventory");

            // No inventory id is sent; the server decides which inventory counts as active and
            // returns it whole.
            string url = BaseUrl + Constants.ApiV2Inventory + "/active";
            InventoryDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);
                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetServersActiveInventory", "Current active inventory was successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        data = App.Helper.Deserialize<InventoryDTO>(stream);
                    }

                    // This factory takes the ApiResponse first and the data second, the reverse of
                    // most other Success calls in this file.
                    return InventoryResponse.Success(ApiResponse.Successfull, data);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetServersActiveInventory", string.Format("Error retrieving current active inventory. Response code was {0}.", resp.StatusCode));

                    return InventoryResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetServersActiveInventory", "Application was unable to connect to the internet", hre);

                return InventoryResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetServersActiveInventory", "Unhandled exception occurred retrieving current active inventory", e);

                return InventoryResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Gets inventories
        /// </summary>
        public async Task<PaginatedInventoriesResponse> GetInventories()
        {
            await App.Logger.Debug(TAG + ".GetInventories", "Get inventories for current tenant.");

            // One request for page 1 with page size 10000; no further pages are requested, so the
            // caller gets only what the server puts on that first page.
            string url = BaseUrl + Constants.ApiV2Inventory + "?page=1&pagesize=10000";
            
            PaginatedInventoriesDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetInventories", "Last successful synchronization was successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        // The paginated wrapper is returned unchanged, including whatever paging
                        // fields the server fills in.
                        data = App.Helper.Deserialize<PaginatedInventoriesDTO>(stream);
                    }

                    return PaginatedInventoriesResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetInventories", string.Format("Error retrieving last successful synchronization. Response code was {0}.", resp.StatusCode));

                    return PaginatedInventoriesResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetInventories", "Application was unable to connect to the internet", hre);

                return PaginatedInventoriesResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetInventories", "Unhandled exception occurred retrieving last successful synchronization", e);

                return PaginatedInventoriesResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Fetches assets for inventory
        /// </summary>
        /// <param name="requestModel">Request model</param>
        public async Task<PaginatedAssetResponse> GetAssets(InventoryEntityRequest requestModel)
        {
            await App.Logger.Debug(TAG + ".GetAssets", string.Format("Get assets for Inventory: {0}.", requestModel.InventoryId));

            // A fixed sort by createdDate and then code means the same Page and PageSize select
            // the same slice as long as the data does not change between calls.
            var order_by = "createdDate,code";
            // Page and PageSize come from the caller, who steps through the pages; for Page 2 and
            // PageSize 500 the query reads "?page=2&pagesize=500&orderby=createdDate,code".
            var url = string.Format("{0}{1}/{2}/asset?page={3}&pagesize={4}&orderby={5}",
                                        BaseUrl, Constants.ApiV2Inventory, requestModel.InventoryId, requestModel.Page, requestModel.PageSize, order_by);

            // Without LastUpdateDate the request covers every asset of the inventory; with it,
            // only changes after that moment are asked for.
            if (requestModel.LastUpdateDate.HasValue)
            {
                // The moment is converted to UTC, written in the round-trip "o" format and
                // appended as "&updatedDate>" followed directly by the value, with no "=" sign and
                // no URL escaping.
                url += "&updatedDate>" + requestModel.LastUpdateDate.Value.ToUniversalTime().ToString("o");
            }

            PaginatedAssetResponseDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetAssets", "Assets were successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        // The body becomes one paginated DTO; this method fetches a single page
                        // and never loops over pages.
                        data = App.Helper.Deserialize<PaginatedAssetResponseDTO>(stream);
                    }

                    return PaginatedAssetResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetAssets", string.Format("Error retrieving assets for inventory {0}. Response code was {1}.", requestModel.InventoryId, resp.StatusCode));

                    return PaginatedAssetResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetAssets", "Application was unable to connect to the internet", hre);

                return PaginatedAssetResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetAssets", "Unhandled exception occurred retrieving assets from the server", e);

                return PaginatedAssetResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Fetches locations for the inventory
        /// </summary>
        /// <param name="requestModel">Request model</param>
        public async Task<PaginatedLocationResponse> GetLocations(InventoryEntityRequest requestModel)
        {
            await App.Logger.Debug(TAG + ".GetLocations", string.Format("Get locations for Inventory: {0}.", requestModel.InventoryId));

            // Same ordering as GetAssets, so page slices stay in a fixed order.
            var order_by = "createdDate,code";
            // Same query shape as GetAssets, with "location" in place of "asset" after the
            // inventory id.
            var url = string.Format("{0}{1}/{2}/location?page={3}&pagesize={4}&orderby={5}",
                                        BaseUrl, Constants.ApiV2Inventory, requestModel.InventoryId, requestModel.Page, requestModel.PageSize, order_by);

            if (requestModel.LastUpdateDate.HasValue)
            {
                // Same UTC, round-trip updatedDate filter as GetAssets.
                url += "&updatedDate>" + requestModel.LastUpdateDate.Value.ToUniversalTime().ToString("o");
            }

            PaginatedLocationResponseDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetLocations", "Locations were successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        data = App.Helper.Deserialize<PaginatedLocationResponseDTO>(stream);
                    }

                    return PaginatedLocationResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetLocations", string.Format("Error retrieving locations for inventory {0}. Response code was {1}.", requestModel.InventoryId, resp.StatusCode));

                    return PaginatedLocationResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetLocations", "Application was unable to connect to the internet", hre);

                return PaginatedLocationResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetLocations", "Unhandled exception occurred retrieving locations from the server", e);

                return PaginatedLocationResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Fetches cost centers for the inventory
        /// </summary>
        /// <param name="requestModel">Request model</param>
        public async Task<PaginatedCostCenterResponse> GetCostCenters(InventoryEntityRequest requestModel)
        {
            await App.Logger.Debug(TAG + ".GetCostCenters", string.Format("Get cost centers for Inventory: {0}.", requestModel.InventoryId));

            var order_by = "createdDate,code";
            // Same paging and ordering query as GetAssets, against the "costcenter" path of the
            // inventory.
            var url = string.Format("{0}{1}/{2}/costcenter?page={3}&pagesize={4}&orderby={5}", 
                                    BaseUrl, Constants.ApiV2Inventory, requestModel.InventoryId, requestModel.Page, requestModel.PageSize, order_by);

            if (requestModel.LastUpdateDate.HasValue)
            {
                // Splitting the literal gives the same "&updatedDate>" text that the other list
                // calls append.
                url += "&" + "updatedDate>" + requestModel.LastUpdateDate.Value.ToUniversalTime().ToString("o");
            }

            PaginatedCostCenterResponseDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetCostCenters", "Cost centers were successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        // One page of cost centers is returned as the paginated DTO, without any
                        // further filtering here.
                        data = App.Helper.Deserialize<PaginatedCostCenterResponseDTO>(stream);
                    }

                    return PaginatedCostCenterResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetCostCenters", string.Format("Error retrieving locations for inventory {0}. Response code was {1}.", requestModel.InventoryId, resp.StatusCode));

                    return PaginatedCostCenterResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetCostCenters", "Application was unable to connect to the internet", hre);

                return PaginatedCostCenterResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetCostCenters", "Unhandled exception occurred retrieving locations from the server", e);

                return PaginatedCostCenterResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Fetches one page of asset owners for requestModel.InventoryId, built like GetAssets with
        /// the "assetowner" path and the same optional updatedDate filter.
        /// </summary>
        public async Task<PaginatedAssetOwnerResponse> GetAssetOwners(InventoryEntityRequest requestModel)
        {
            await App.Logger.Debug(TAG + ".GetAssetOwners", string.Format("Get assets for Inventory: {0}.", requestModel.InventoryId));

            var order_by = "createdDate,code";
            // InventoryId, Page, PageSize and the fixed orderby fill format arguments 1 to 5 after
            // BaseUrl.
            var url = string.Format("{0}{1}/{2}/assetowner?page={3}&pagesize={4}&orderby={5}",
                                        BaseUrl, Constants.ApiV2Inventory, requestModel.InventoryId, requestModel.Page, requestModel.PageSize, order_by);

            if (requestModel.LastUpdateDate.HasValue)
            {
                url += "&updatedDate>" + requestModel.LastUpdateDate.Value.ToUniversalTime().ToString("o");
            }

            PaginatedAssetOwnerResponseDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetAssetOwners", "Asset owners were successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        data = App.Helper.Deserialize<PaginatedAssetOwnerResponseDTO>(stream);
                    }

                    return PaginatedAssetOwnerResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetAssetOwners", string.Format("Error retrieving asset owners for inventory {0}. Response code was {1}.", requestModel.InventoryId, resp.StatusCode));

                    return PaginatedAssetOwnerResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetAssetOwners", "Application was unable to connect to the internet", hre);

                return PaginatedAssetOwnerResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetAssetOwners", "Unhandled exception occurred retrieving assets owners from the server", e);

                return PaginatedAssetOwnerResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Organizations are not scoped by inventory: only Page, PageSize and LastUpdateDate are
        /// read from requestModel, and no orderby is sent.
        /// </summary>
        public async Task<PaginatedOrganizationResponse> GetOrganizations(InventoryEntityRequest requestModel)
        {
            await App.Logger.Debug(TAG + ".GetOrganizations", "Get organizations.");

            // The query starts right after Constants.ApiV2Organization, for example
            // "?page=1&pagesize=100" for Page 1 and PageSize 100.
            var url = string.Format("{0}{1}?page={2}&pagesize={3}", BaseUrl, Constants.ApiV2Organization, requestModel.Page, requestModel.PageSize);

            if (requestModel.LastUpdateDate.HasValue)
            {
                url += "&updatedDate>" + requestModel.LastUpdateDate.Value.ToUniversalTime().ToString("o");
            }

            PaginatedOrganizationResponseDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetOrganizations", "Organizations were successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        data = App.Helper.Deserialize<PaginatedOrganizationResponseDTO>(stream);
                    }

                    return PaginatedOrganizationResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetOrganizations", string.Format("Error fetching orgnaizations. Response code was {0}.", resp.StatusCode));

                    return PaginatedOrganizationResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetOrganizations", "Application was unable to connect to the internet", hre);

                return PaginatedOrganizationResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetOrganizations", "Unhandled exception occurred fetching organizations from the server", e);

                return PaginatedOrganizationResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Get users
        /// </summary>
        public async Task<UserListResponse> GetUsers()
        {
            await App.Logger.Debug(TAG + ".GetUsers", "Get users request.");

            // select=* with page 1 and page size 10000 in a single request; no further pages of
            // users are fetched.
            string url = BaseUrl + Constants.ApiV2GetUsers + "?select=*&page=1&pagesize=10000";

            PaginatedUserResponseDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetUsers", "Users were successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        data = App.Helper.Deserialize<PaginatedUserResponseDTO>(stream);
                    }

                    // The paginated user DTO is passed through unchanged inside the response.
                    return UserListResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetUsers", string.Format("Error retrieving users. Response code was {0}.", resp.StatusCode));

                    return UserListResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetUsers", "Application was unable to connect to the internet", hre);

                return UserListResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetUsers", "Unhandled exception occurred retrieving users", e);

                return UserListResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Gets the profile settings of the current user
        /// </summary>
        public async Task<UserProfileResponse> GetCurrentUserProfile()
        {
            await App.Logger.Debug(TAG + ".GetCurrentUserProfile", "Get profile settings for current user");

            // No user id is sent; the server picks the profile from the bearer token on the
            // client, so the header must already be set or obtainable through a refresh.
            string url = BaseUrl + Constants.ApiV2UserProfile;
            
            UserProfileDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetCurrentUserProfile", "Current profile settings were successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        data = App.Helper.Deserialize<UserProfileDTO>(stream);
                    }

                    // Each account setting is stamped with the profile's AccountId before
                    // returning. A null profile or a null AccountSettings list throws inside the
                    // try and comes back as UnhandledException.
                    foreach (SettingDTO setting in data.AccountSettings)
                    {
                        setting.AccountId = data.AccountId;
                    }

                    return UserProfileResponse.Success(ApiResponse.Successfull, data);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetCurrentUserProfile", string.Format("Error retrieving . Response code was {0}.", resp.StatusCode));

                    return UserProfileResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetCurrentUserProfile", "Application was unable to connect to the internet", hre);

                return UserProfileResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetCurrentUserProfile", "Unhandled exception occurred retrieving current user profile settings", e);

                return UserProfileResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Gets the supported languages
        /// </summary>
        public async Task<LanguagesResponse> GetSupportedLanguages()
        {
            await App.Logger.Debug(TAG + ".GetSupportedLanguages", "Get all supported languages.");

            // The languages path takes no parameters and no paging.
            string url = BaseUrl + Constants.ApiV2GetLanguages;
            
            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetSupportedLanguages", "Languages were successfully retrieved.");

                    List<SupportedLanguage> data;
                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        // The reply is read as a bare JSON array of SupportedLanguage, not as a
                        // paginated wrapper.
                        data = App.Helper.Deserialize<List<SupportedLanguage>>(stream);
                    }

                    return LanguagesResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetSupportedLanguages", string.Format("Error retrieving supported languages. Response code was {0}.", resp.StatusCode));

                    return LanguagesResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetSupportedLanguages", "Application was unable to connect to the internet", hre);

                return LanguagesResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetSupportedLanguages", "Unhandled exception occurred retrieving supported languages", e);

                return LanguagesResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Rest service supports Image history/list
        /// </summary>
        public bool IsImageHistorySupported()
        {
            // Fixed answer for this implementation; no server check is made.
            return true;
        }

        /// <summary>
        /// Gets the image for the specific asset
        /// </summary>
        /// <param name="requestModel">Request model</param>
        public async Task<AssetImageResponse> GetImage(AssetImageRequest requestModel)
        {
            await App.Logger.Debug(TAG + ".GetImage", string.Format("Get images for asset with ID: {0}", requestModel.AssetId));

            // Constants.ApiV2AssetImage is used as a format string, receiving InventoryId, AssetId
            // and ImageId as arguments 0, 1 and 2.
            string url = BaseUrl + string.Format(Constants.ApiV2AssetImage, requestModel.InventoryId, requestModel.AssetId, requestModel.ImageId);
            
            InventoryAssetImage data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetImage", "Image has been successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        // The whole body is read as one InventoryAssetImage, not as a DTO wrapper.
                        data = App.Helper.Deserialize<InventoryAssetImage>(stream);
                    }

                    return AssetImageResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetImage", string.Format("Error retrieving image for asset {0}. Response code was {1}.", requestModel.AssetId, resp.StatusCode));

                    return AssetImageResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetImage", "Application was unable to connect to the internet", hre);

                return AssetImageResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetImage", "Unhandled exception occurred retrieving asset image", e);

                return AssetImageResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Gets the list of images for the defined asset.
        /// </summary>
        /// <param name="requestModel">Request model</param>
        public async Task<PaginatedAssetImagesResponse> GetListOfImages(AssetImagesRequest requestModel)
        {
            await App.Logger.Debug(TAG + ".GetListOfImages", string.Format("Get images for asset with ID: {0}", requestModel.AssetId));

            // The format gets InventoryId and AssetId as arguments 0 and 1, then
            // "?page=1&pagesize=100" is added, so at most the first 100 images are fetched and no
            // further pages follow.
            string url = BaseUrl + string.Format(Constants.ApiV2AssetImages, requestModel.InventoryId, requestModel.AssetId) + "?page=1&pagesize=100";

            PaginatedAssetImagesResponseDTO data = null;

            try
            {
                var resp = await GetFromBackend(url);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".GetListOfImages", "Images were successfully retrieved.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        data = App.Helper.Deserialize<PaginatedAssetImagesResponseDTO>(stream);
                    }

                    return PaginatedAssetImagesResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".GetListOfImages", string.Format("Error retrieving images for asset {0}. Response code was {1}.", requestModel.AssetId, resp.StatusCode));

                    return PaginatedAssetImagesResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".GetListOfImages", "Application was unable to connect to the internet", hre);

                return PaginatedAssetImagesResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".GetListOfImages", "Unhandled exception occurred retrieving asset images", e);

                return PaginatedAssetImagesResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Posts the asset image to the server
        /// </summary>
        public async Task<InventoryAssetImageResponse> SyncPostAssetImage(Guid inventoryId, Guid assetId, PostAssetImageRequest requestModel)
        {
            await App.Logger.Debug(TAG + ".SyncPostAssetImage", string.Format("Post image for asset: {0}.", assetId));

            // inventoryId and assetId fill arguments 0 and 1 of Constants.ApiV2AssetImagePost; the
            // whole requestModel, not just a Data member, becomes the body.
            var url = BaseUrl + string.Format(Constants.ApiV2AssetImagePost, inventoryId, assetId);
            InventoryAssetImageDTO data = null;
            try
            {
                var resp = await PostToBackend(url, requestModel);

                if (resp.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".SyncPostAssetImage", "Asset image successfully persisted to the backend.");

                    using (Stream stream = await resp.Content.ReadAsStreamAsync())
                    {
                        // The server's copy of the stored image is returned, so the caller can
                        // read the values the server assigned.
                        data = App.Helper.Deserialize<InventoryAssetImageDTO>(stream);
                    }

                    return InventoryAssetImageResponse.Success(data, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".SyncPostAssetImage", string.Format("Error posting asset image {0}. Response code was {1}.", assetId, resp.StatusCode));

                    return InventoryAssetImageResponse.Error(HttpStatusCodeConverter(resp.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".SyncPostAssetImage", "Application was unable to connect to the internet", hre);

                return InventoryAssetImageResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".SyncPostAssetImage", "Unhandled exception occurred posting asset image to the server", e);

                return InventoryAssetImageResponse.Error(ApiResponse.UnhandledException);
            }
        }

        /// <summary>
        /// Converts the HTTP status code to an API response
        /// </summary>
        private ApiResponse HttpStatusCodeConverter(HttpStatusCode code)
        {
            // Only five status codes have their own value; any other, such as 409 Conflict or 503
            // ServiceUnavailable, becomes Unknown. The callers run it only when
            // IsSuccessStatusCode is false, so a success code never reaches it.
            switch (code)
            {
                case HttpStatusCode.Unauthorized:
                    return ApiResponse.Unauthorized;
                case HttpStatusCode.InternalServerError:
                    return ApiResponse.InternalServerError;
                case HttpStatusCode.NotFound:
                    return ApiResponse.NotFound;
                case HttpStatusCode.BadRequest:
                    return ApiResponse.BadRequest;
                case HttpStatusCode.Forbidden:
                    return ApiResponse.Forbidden;
                default:
                    return ApiResponse.Unknown;
            }
        }
        /// <summary>
        /// Stores the tokens and sets the bearer header
        /// </summary>
        private void SetAuthenticationToken(string jwt, string refreshToken)
        {
            // Memory, header and device settings are updated in that order, so the following
            // request already uses the new token even if saving the settings fails.
            _jwt = jwt;
            _refreshToken = refreshToken;
            // A null token yields "Bearer" with an empty parameter instead of throwing, while the
            // field and the saved setting still receive null.
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt ?? "");
            // Both values go to SaveDeviceSetting under the JWT and RefreshToken keys each time,
            // after a login and after every successful refresh.
            SaveDeviceSetting(SettingKeys.JWT.Key, jwt);
            SaveDeviceSetting(SettingKeys.RefreshToken.Key, refreshToken);
        }

        /// <summary>
        /// Gets the specified URL
        /// </summary>
        private async Task<HttpResponseMessage> GetFromBackend(string url)
        {
            // A new Uri is built from the string, so a malformed URL throws UriFormatException,
            // which the callers' general catch reports as UnhandledException.
            var resp = await _client.GetAsync(new Uri(url));
            // A 401 triggers exactly one refresh and one repeat, never a loop. The refresh result
            // is ignored: if it fails, the repeat goes out with the old header, and its 401 is
            // returned and mapped to Unauthorized.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                await RefreshToken(_clientId);
                // The repeat uses whatever bearer header SetAuthenticationToken left on the shared
                // client.
                resp = await _client.GetAsync(new Uri(url));
            }
            return resp;
        }

        /// <summary>
        /// Posts the content to the specified URL
        /// </summary>
        private async Task<HttpResponseMessage> PostToBackend(string url, object content)
        {
            // With null content the stream stays empty, so an empty body is still posted with a
            // JSON content type.
            MemoryStream memoryStream = new MemoryStream();

            if (content != null)
                App.Helper.SerializeJsonIntoStream(content, memoryStream);

            StreamContent streamContent = new StreamContent(memoryStream);
            streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // Other error codes are returned as they are; only 401 leads to a refresh and a second
            // post.
            var resp = await _client.PostAsync(new Uri(url), streamContent);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                await RefreshToken(_clientId);

                // The first StreamContent was consumed by the first send, so the same object is
                // serialized again into a new stream instead of resending the old content.
                MemoryStream retryStream = new MemoryStream();
                if (content != null)
                    App.Helper.SerializeJsonIntoStream(content, retryStream);
                StreamContent retryContent = new StreamContent(retryStream);
                retryContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                // The second reply replaces the first even if it is again 401; the caller then
                // maps it to Unauthorized.
                resp = await _client.PostAsync(new Uri(url), retryContent);
            }
            return resp;
        }

        /// <summary>
        /// Patches the specifed URL
        /// </summary>
        private async Task<HttpResponseMessage> PatchToBackend(string url)
        {
            // Body-less PATCH, used by SetSyncTransferedStatus; it shares the refresh and retry
            // logic of the two-argument overload.
            return await PatchToBackend(url, null);
        }

        private async Task<HttpResponseMessage> PatchToBackend(string url, object content)
        {
            // PATCH is built as a custom HttpMethod and sent with SendAsync, since HttpClient here
            // offers no dedicated PATCH helper.
            var method = new HttpMethod("PATCH");
            var request = new HttpRequestMessage(method, url);

            // Content and its content-type header are attached only when there is something to
            // send.
            if (content != null)
            {
                MemoryStream memoryStream = new MemoryStream();
                App.Helper.SerializeJsonIntoStream(content, memoryStream);

                StreamContent streamContent = new StreamContent(memoryStream);
                streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                request.Content = streamContent;
            }

            var resp = await _client.SendAsync(request);
            // As in the other helpers, a 401 leads to one refresh and one repeat, and the refresh
            // result is not checked.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                await RefreshToken(_clientId);

                // An HttpRequestMessage can be sent only once, so the retry builds a new message
                // and, if needed, a freshly serialized body.
                var retryRequest = new HttpRequestMessage(method, url);
                if (content != null)
                {
                    MemoryStream retryStream = new MemoryStream();
                    App.Helper.SerializeJsonIntoStream(content, retryStream);
                    StreamContent retryContent = new StreamContent(retryStream);
                    retryContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    retryRequest.Content = retryContent;
                }

                resp = await _client.SendAsync(retryRequest);
            }
            return resp;
        }

        /// <summary>
        /// Refreshes the bearer token
        /// </summary>
        /// <param name="clientId">Id of the terminal</param>
        private async Task<RefreshBearerResponse> RefreshToken(string clientId)
        {
            // Called only from the three backend helpers after a 401, always with the stored
            // _clientId as its argument.
            await App.Logger.Debug(TAG + ".RefreshLogin", "Refresh bearer token with refresh token.");

            string url = BaseUrl + Constants.ApiV2Refreshbearer;
            
            RefreshBearerDTO responseBearer = null;
         
            try
            {
                MemoryStream memoryStream = new MemoryStream();

                // The expired token travels with the refresh token, so both stored values must
                // belong to the same login for the server to accept the pair.
                var requestData = new RefreshBearerTokenRequest()
                {
                    Token = _jwt,
                    RefreshToken = _refreshToken,
                    ClientId = clientId
                };

                App.Helper.SerializeJsonIntoStream(requestData, memoryStream);

                StreamContent content = new StreamContent(memoryStream);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                Uri refreshUri = new Uri(url);
                // Posted straight on _client, so a 401 from the refresh endpoint ends here without
                // a further refresh attempt; the old bearer header rides along.
                var response = await _client.PostAsync(refreshUri, content);

                if (response.IsSuccessStatusCode)
                {
                    await App.Logger.Debug(TAG + ".RefreshBearerToken", "Bearer refresh was successfull.");

                    using (Stream stream = await response.Content.ReadAsStreamAsync())
                    {
                        responseBearer = App.Helper.Deserialize<RefreshBearerDTO>(stream);
                    }

                    // Success replaces both tokens, the header and the saved settings, so the
                    // helper's repeat uses the new token at once. A null body throws here and ends
                    // as UnhandledException.
                    SetAuthenticationToken(responseBearer.Token, responseBearer.RefreshToken);

                    return RefreshBearerResponse.Success(responseBearer, ApiResponse.Successfull);
                }
                else
                {
                    await App.Logger.Debug(TAG + ".RefreshBearerToken", string.Format("Error refreshing bearer with refresh token. Response code was {0}.", response.StatusCode));

                    // Failure comes back as an error response rather than an exception, and the
                    // calling helper repeats its request anyway.
                    return RefreshBearerResponse.Error(HttpStatusCodeConverter(response.StatusCode));
                }
            }
            catch (HttpRequestException hre)
            {
                await App.Logger.Error(TAG + ".RefreshBearerToken", "Application was unable to connect to the internet", hre);

                return RefreshBearerResponse.Error(ApiResponse.ConnectionError);
            }
            catch (Exception e)
            {
                await App.Logger.Error(TAG + ".RefreshBearerToken", "Unhandled exception occurred refreshing bearer token", e);

                // Exceptions are turned into a response too, so a failed refresh never stops the
                // calling helper from making its repeat.
                return RefreshBearerResponse.Error(ApiResponse.UnhandledException);
            }
        }
    }
}
