/*
 * Sends the sync program's HTTP calls to the web service and wraps every outcome in a Response<T>
 * instead of throwing. Public methods fill a RequestBuilder with either a body object or query
 * values. Every call except the token refresh also gets a bearer header from AccessToken. The
 * builder then goes to DoGet, DoPost, DoPut or DoDelete, which rewrite the one shared HttpClient's
 * default headers from it, resolve the path against ApiConstants.BaseUrl and send. HTTP errors,
 * timeouts and other exceptions come back as a failed Response with a status code and a message
 * from CreateConnectionErrorMsg. AccessToken must be set before any authorized call, because its
 * value is read when each builder is created.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using Newtonsoft.Json;
using econnect.sync.Api.Response;

namespace econnect.sync {
    public class ApiClient : IApiClient {
        /// <summary>
        /// One HttpClient serves every request; SetRequestHeaders replaces its default headers on
        /// each call, so they only ever hold the values of the most recent request.
        /// </summary>
        HttpClient client;

        /// <summary>
        /// Read by CreateRequestBuilder when a builder is made; changing it afterwards does not
        /// affect builders that already exist, since the header text is built at that moment.
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Receives debug text and exceptions; every use goes through ?., so a null delegate only
        /// silences that output.
        /// </summary>
        public ISyncDelegate Delegate {get; private set;}

        /// <summary>
        /// These codes are compared as decimal text against the reason phrase of a failed response:
        /// a phrase of exactly "110" yields "ErrorLicenseUsersLimit", and 111 to 114 map the same
        /// way to their own texts.
        /// </summary>
        const uint ErrorLicenseUsersLimit = 110;
        const uint ErrorLicenseMachinesLimit = 111;
        const uint ErrorLicenseDashboardsLimit = 112;
        const uint ErrorLicenseDevicesLimit = 113;
        const uint ErrorLicenseMachineSharesLimit = 114;
        public ApiClient (ISyncDelegate del) {
            Delegate = del;
            client = new HttpClient ();
            // A response body larger than this makes the read throw, and the Do methods report
            // that as ServiceUnavailable.
            client.MaxResponseContentBufferSize = 1024 * 1024; //1 MB;
            // A request still running after ApiConstants.WebServiceTimeoutSeconds is cancelled
            // with TaskCanceledException, which the Do methods turn into RequestTimeout.
            client.Timeout = TimeSpan.FromSeconds (ApiConstants.WebServiceTimeoutSeconds);
        }
        /// <summary>
        /// Message used when a success status arrives with a blank body in DoGet and DoGetFile.
        /// </summary>
        string CreateConnectionErrorMsg () {
            return "ConnectionError";
        }
        /// <summary>
        /// Checks its sources in a fixed order and returns the first match. The order is a dashed
        /// reason phrase, then a JSON ResponseError body, then a license-limit code in the reason
        /// phrase, and last the raw reason phrase with the status code.
        /// </summary>
        string CreateConnectionErrorMsg (HttpResponseMessage response) {
            var retErrorEND4 = ParseEND4ServerError (response);
            if (!string.IsNullOrEmpty (retErrorEND4)) {
                return retErrorEND4;
            }
            // ContentLength is a nullable long; when it is unknown the lifted comparison is false
            // and the body is skipped. When read, the body is read synchronously through Result.
            if (response.Content.Headers.ContentLength > 0) {
                var strResp = response.Content.ReadAsStringAsync ().Result;
                // A body that is not JSON, such as an HTML error page, falls through to the
                // reason phrase and status code.
                ResponseError err = null;
                try {
                    err = JsonConvert.DeserializeObject<ResponseError> (strResp);
                } catch (JsonException) {
                }
                if (err != null) {
                    return $"ConnectionError => {err.ErrorDescription} ({err.ErrorCode})";
                }
            }
            // The license codes are only reached when the reason phrase has no dash after its
            // first character and no JSON error body was found.
            var respStr = response?.ReasonPhrase ?? string.Empty;
            if (respStr.Equals (ErrorLicenseUsersLimit.ToString ())) {
                return "ErrorLicenseUsersLimit";
            }
            if (respStr.Equals (ErrorLicenseMachinesLimit.ToString ())) {
                return "ErrorLicenseMachinesLimit";
            }
            if (respStr.Equals (ErrorLicenseDashboardsLimit.ToString ())) {
                return "ErrorLicenseDashboardsLimit";
            }
            if (respStr.Equals (ErrorLicenseDevicesLimit.ToString ())) {
                return "ErrorLicenseDevicesLimit";
            }
            if (respStr.Equals (ErrorLicenseMachineSharesLimit.ToString ())) {
                return "ErrorLicenseMachineShareLimit";
            }
            // For example, a 404 with reason "Not Found" and no usable body gives "ConnectionError
            // => Not Found (NotFound)", because the status enum prints by name.
            return $"ConnectionError => {respStr} ({response?.StatusCode})";
        }
        /// <summary>
        /// Takes the text before the first dash of the reason phrase, trims it and adds a prefix:
        /// "E12 - Bad input" gives "End4Server_E12". A phrase with no dash, or one that starts with
        /// a dash, yields an empty string so the caller goes on to its other checks.
        /// </summary>
        string ParseEND4ServerError (HttpResponseMessage response) {
            try {
                var respStr = response.ReasonPhrase;
                if (!string.IsNullOrWhiteSpace (respStr)) {
                    var dash = respStr.IndexOf("-", StringComparison.Ordinal);
                    if (dash > 0) {
                        return $"End4Server_{respStr.Substring(0,dash).Trim()}";
                    }
                }
                return string.Empty;
            } catch (Exception ex) {
                Delegate?.OnException (ex, null);
                return string.Empty;
            }
        }
        /// <summary>
        /// Uses the exception's full ToString, so the message carries the exception type, its text
        /// and the stack trace.
        /// </summary>
        string CreateConnectionErrorMsg (Exception ex) {
            return $"ConnectionError => {ex}";
        }
        /// <summary>
        /// The Authorization value is fixed from AccessToken when the builder is made; val is the
        /// object later sent as the JSON body.
        /// </summary>
        RequestBuilder CreateRequestBuilder (bool addAuthorization, object val = null) {
            var builder = new RequestBuilder (val);

            if (addAuthorization) {
                builder.AddHeader ("Authorization", "Bearer " + AccessToken);
            }
            return builder;
        }
        /// <summary>
        /// Clearing first keeps the previous request's headers off this one. Authorization is also
        /// set to null, so a builder made without authorization sends none.
        /// </summary>
        void SetRequestHeaders (RequestBuilder requestBuilder) {
            client.DefaultRequestHeaders.Clear ();
            client.DefaultRequestHeaders.Accept.Add (new MediaTypeWithQualityHeaderValue ("application/json"));

            client.DefaultRequestHeaders.Authorization = null;
            foreach (var key in requestBuilder.Headers.Keys) {
                if (key == "Authorization") {
                    var authString = requestBuilder.Headers [key];
                    // The stored value is split on spaces into scheme and parameter, and only the
                    // first two pieces are used: "Bearer abc" gives scheme Bearer and parameter
                    // abc.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue (authString.Split (' ') [0], authString.Split (' ') [1]);
                } else {
                    var val = requestBuilder.Headers [key];
                    client.DefaultRequestHeaders.Add (key, val);
                }
            }
        }
        /// <summary>
        /// The JSON branch sends the builder's body object. The form branch sends each builder
        /// value, converted with ToString, as a name/value pair, which is how the token refresh
        /// posts. Both branches log what is sent through the delegate.
        /// </summary>
        HttpContent CreatePostRequest (RequestBuilder requestBuilder, bool useJson = true) {
            if (useJson) {
                var strJson = requestBuilder.ToJsonString ();
                Delegate?.OnDebug ($"Json => {strJson}");
                return new StringContent (strJson, Encoding.UTF8, "application/json");
            } else {

                // A null value makes ToString throw, and the calling Do method reports that as
                // ServiceUnavailable.
                var dictValues = requestBuilder.Values.ToDictionary (x => x.Key, x => x.Value.ToString ());
                Delegate?.OnDebug ($"Params {string.Join (",", dictValues.Select (x => x.Key + "=" + x.Value).ToList ())}");

                return new FormUrlEncodedContent (dictValues);
            }
        }
        /// <summary>
        /// Any url not starting with "http" is treated as relative, so "User/" becomes BaseUrl
        /// followed by "User/". The check is case-sensitive and looks only at the prefix.
        /// </summary>
        string GetFullUrl (string url) {
            if (!url.StartsWith ("http")) {
                return ApiConstants.BaseUrl + url;
            } else {
                return url;
            }
        }
        /// <summary>
        /// Succeeds only for a 2xx status with a non-blank body. A blank body is a NoContent
        /// failure here, whereas DoPost, DoPut and DoDelete treat it as success with null data.
        /// </summary>
        async Task<Response<T>> DoGet<T> (string url, RequestBuilder requestBuilder) where T : IBaseResponse {
            try {
                SetRequestHeaders (requestBuilder);
                // The query string is appended to the relative path before the base URL is added,
                // so GetFullUrl receives the path together with its query.
                var fullUrl = GetFullUrl (url + requestBuilder.ToQueryString ());
                Delegate?.OnDebug ($"Get {fullUrl}");

                var uri = new Uri (fullUrl);

                HttpResponseMessage response = await client.GetAsync (uri);
                if (!response.IsSuccessStatusCode) {
                    return new Response<T> (false, response.StatusCode, CreateConnectionErrorMsg (response));
                }

                var strResponse = await response.Content.ReadAsStringAsync ();
                if (string.IsNullOrWhiteSpace (strResponse)) {
                    return new Response<T> (false, HttpStatusCode.NoContent, CreateConnectionErrorMsg ());
                }
                // Dates in the body must match this compact pattern: date, a T, then time with no
                // separators, with the fraction and zone optional. Only GET results use it.
                return new Response<T> (JsonConvert.DeserializeObject<T> (strResponse, new JsonSerializerSettings { DateFormatString = "yyyyMMddTHHmmss.FFFFFFFK" }), response.StatusCode);
            } catch (TaskCanceledException ex) {
                return new Response<T> (false, HttpStatusCode.RequestTimeout, CreateConnectionErrorMsg (ex));
            } catch (Exception e) {
                return new Response<T> (false, HttpStatusCode.ServiceUnavailable, CreateConnectionErrorMsg (e));
            }
        }
        /// <summary>
        /// Follows the same request path as DoGet, but the body is only checked for being
        /// non-blank, and the response carries null data.
        /// </summary>
        async Task<Response<BaseResponse>> DoGetFile (string url, RequestBuilder requestBuilder) {
            try {
                SetRequestHeaders (requestBuilder);
                var uri = new Uri (GetFullUrl (url + requestBuilder.ToQueryString ()));

                HttpResponseMessage response = await client.GetAsync (uri);
                if (!response.IsSuccessStatusCode) {
                    return new Response<BaseResponse> (false, response.StatusCode, CreateConnectionErrorMsg (response));
                }

                var strResponse = await response.Content.ReadAsStringAsync ();
                if (string.IsNullOrWhiteSpace (strResponse)) {
                    return new Response<BaseResponse> (false, HttpStatusCode.NoContent, CreateConnectionErrorMsg ());
                }
                return new Response<BaseResponse> (null, response.StatusCode);
            } catch (TaskCanceledException ex) {
                return new Response<BaseResponse> (false, HttpStatusCode.RequestTimeout, CreateConnectionErrorMsg (ex));
            } catch (Exception e) {
                return new Response<BaseResponse> (false, HttpStatusCode.ServiceUnavailable, CreateConnectionErrorMsg (e));
            }
        }
        /// <summary>
        /// Posts the builder as JSON or as form data. A 2xx with a blank body counts as success
        /// with null data; otherwise the body is deserialized into T with default settings, without
        /// DoGet's date format.
        /// </summary>
        async Task<Response<T>> DoPost<T> (string url, RequestBuilder requestBuilder, bool useJson = true) where T : BaseResponse {
            try {
                SetRequestHeaders (requestBuilder);
                var fullUrl = GetFullUrl (url);
                Delegate?.OnDebug ($"Post {fullUrl}");
                HttpContent content = CreatePostRequest (requestBuilder, useJson);
                var uri = new Uri (fullUrl);
                HttpResponseMessage response = await client.PostAsync (uri, content);
                if (!response.IsSuccessStatusCode) {
                    return new Response<T> (false, response.StatusCode, CreateConnectionErrorMsg (response));
                }

                var strResponse = await response.Content.ReadAsStringAsync ();
                if (string.IsNullOrWhiteSpace (strResponse)) {
                    return new Response<T> (null, response.StatusCode);
                }

                return new Response<T> (JsonConvert.DeserializeObject<T> (strResponse), response.StatusCode);
            } catch (TaskCanceledException ex) {
                return new Response<T> (false, HttpStatusCode.RequestTimeout, CreateConnectionErrorMsg (ex));
            } catch (Exception e) {
                return new Response<T> (false, HttpStatusCode.ServiceUnavailable, CreateConnectionErrorMsg (e));
            }
        }
        /// <summary>
        /// Same flow and result rules as DoPost, sent with PUT.
        /// </summary>
        async Task<Response<T>> DoPut<T> (string url, RequestBuilder requestBuilder, bool useJson = true) where T : BaseResponse {
            try {
                SetRequestHeaders (requestBuilder);
                var fullUrl = GetFullUrl (url);
                Delegate?.OnDebug ($"Put {fullUrl}");
                var uri = new Uri (fullUrl);
                HttpContent content = CreatePostRequest (requestBuilder, useJson);
                HttpResponseMessage response = await client.PutAsync (uri, content);
                if (!response.IsSuccessStatusCode) {
                    return new Response<T> (false, response.StatusCode, CreateConnectionErrorMsg (response));
                }

                var strResponse = await response.Content.ReadAsStringAsync ();
                if (string.IsNullOrWhiteSpace (strResponse)) {
                    return new Response<T> (null, response.StatusCode);
                }

                return new Response<T> (JsonConvert.DeserializeObject<T> (strResponse), response.StatusCode);
            } catch (TaskCanceledException ex) {
                return new Response<T> (false, HttpStatusCode.RequestTimeout, CreateConnectionErrorMsg (ex));
            } catch (Exception e) {
                return new Response<T> (false, HttpStatusCode.ServiceUnavailable, CreateConnectionErrorMsg (e));
            }
        }
        /// <summary>
        /// Sends DELETE with no body; the builder contributes only its headers, and its values and
        /// query string are not used.
        /// </summary>
        async Task<Response<T>> DoDelete<T> (string url, RequestBuilder requestBuilder) where T : BaseResponse {
            try {
                SetRequestHeaders (requestBuilder);
                var fullUrl = GetFullUrl (url);
                Delegate?.OnDebug ($"Delete {fullUrl}");
                var uri = new Uri (fullUrl);
                HttpResponseMessage response = await client.DeleteAsync (uri);
                if (!response.IsSuccessStatusCode) {
                    return new Response<T> (false, response.StatusCode, CreateConnectionErrorMsg (response));
                }

                var strResponse = await response.Content.ReadAsStringAsync ();
                if (string.IsNullOrWhiteSpace (strResponse)) {
                    return new Response<T> (null, response.StatusCode);
                }
                return new Response<T> (JsonConvert.DeserializeObject<T> (strResponse), response.StatusCode);
            } catch (TaskCanceledException ex) {
                return new Response<T> (false, HttpStatusCode.RequestTimeout, CreateConnectionErrorMsg (ex));
            } catch (Exception e) {
                return new Response<T> (false, HttpStatusCode.ServiceUnavailable, CreateConnectionErrorMsg (e));
            }
        }
        /// <summary>
        /// Renueva el token de acceso.
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="refreshToken"></param>
        /// <returns></returns>
        public async Task<Response<RefreshTokenData>> RefreshToken (string clientId, string refreshToken) {
            // The token refresh sends no bearer header and posts form-encoded OAuth fields instead
            // of JSON.
            RequestBuilder requestBuilder = CreateRequestBuilder (false);
            requestBuilder.Add ("grant_type", "refresh_token");
            requestBuilder.Add ("refresh_token", refreshToken);
            requestBuilder.Add ("client_id", clientId);
            requestBuilder.Add ("client_secret", "secret");
            // AccessTokenUrl goes through GetFullUrl, so it is used as is if it starts with http
            // and is prefixed with BaseUrl otherwise.
            return await DoPost<RefreshTokenData> (OAuthConstants.AccessTokenUrl, requestBuilder, false);
        }
        /// <summary>
        /// Sube las referencias del ERP.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Response<BaseResponse>> SaveReferences (ReferencesRequest request) {
            // The list itself becomes the builder's body and is posted as a JSON array with the
            // bearer token. Every Save method below follows this pattern with its own batch path.
            RequestBuilder requestBuilder = CreateRequestBuilder (true, request);
            return await DoPost<BaseResponse> (ApiConstants.PathBatchReferences, requestBuilder);
        }
        /// <summary>
        /// Sube las fases del ERP.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Response<BaseResponse>> SavePhases (PhasesRequest request) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true, request);
            return await DoPost<BaseResponse> (ApiConstants.PathBatchPhases, requestBuilder);
        }
        /// <summary>
        /// Sube los artículos auxiliares del ERP.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Response<BaseResponse>> SavePhaseReferences (PhaseReferencesRequest request) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true, request);
            return await DoPost<BaseResponse> (ApiConstants.PathBatchPhaseReferences, requestBuilder);
        }
        /// <summary>
        /// Sube el consumo extra del ERP.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Response<BaseResponse>> SaveComponents (ComponentsRequest request) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true, request);
            return await DoPost<BaseResponse> (ApiConstants.PathBatchComponents, requestBuilder);
        }
        /// <summary>
        /// Sube las órdenes de trabajo del ERP.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Response<BaseResponse>> SaveWorkOrders (WorkOrdersRequest request) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true, request);
            return await DoPost<BaseResponse> (ApiConstants.PathBatchWorkOrders, requestBuilder);
        }
        /// <summary>
        /// Sube la información de los empleados del ERP.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Response<BaseResponse>> SaveWorkers (WorkersRequest request) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true, request);
            return await DoPost<BaseResponse> (ApiConstants.PathBatchWorkers, requestBuilder);
        }
        /// <summary>
        /// Sube los registros de fichajes del ERP.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Response<BaseResponse>> SaveWorkOrderWorkers (WorkOrderWorkersRequest request) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true, request);
            return await DoPost<BaseResponse> (ApiConstants.PathBatchWorkOrderWorkers, requestBuilder);
        }
        /// <summary>
        /// Sube los tiempos de ciclo del ERP.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<Response<BaseResponse>> SaveCycleTimes (CycleTimesRequest request) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true, request);
            return await DoPost<BaseResponse> (ApiConstants.PathBatchCycleTimes, requestBuilder);
        }
        /// <summary>
        /// Descarga la producción general.
        /// </summary>
        /// <param name="afterEndDate"></param>
        /// <returns></returns>
        public async Task<Response<ResponseListData<MachineGeneralProduction>>> GetGeneralProduction (DateTime afterEndDate) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true);
            // Results are ordered by end date ascending and capped at GeneralProductionPageSize
            // rows, so each call returns at most 50 of the earliest matching rows.
            requestBuilder.Add ("AfterEndDate", afterEndDate, true);
            // GetGeneralPreparation uses the same path and differs only in this value, which set
            // to true returns the preparation rows instead.
            requestBuilder.Add ("ShowPreparation", "false");
            requestBuilder.Add ("OrderCol", "endDate");
            requestBuilder.Add ("OrderDir", "asc");
            requestBuilder.Add ("Limit", ApiConstants.GeneralProductionPageSize);
            return await DoGet<ResponseListData<MachineGeneralProduction>> (ApiConstants.PathMachineProductionGeneral, requestBuilder);
        }
        /// <summary>
        /// Descarga la producción general de tipo preparación.
        /// </summary>
        /// <param name="afterEndDate"></param>
        /// <returns></returns>
        public async Task<Response<ResponseListData<MachineGeneralProduction>>> GetGeneralPreparation (DateTime afterEndDate) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true);
            requestBuilder.Add ("AfterEndDate", afterEndDate, true);
            requestBuilder.Add ("ShowPreparation", "true");
            requestBuilder.Add ("OrderCol", "endDate");
            requestBuilder.Add ("OrderDir", "asc");
            requestBuilder.Add ("Limit", ApiConstants.GeneralProductionPageSize);
            return await DoGet<ResponseListData<MachineGeneralProduction>> (ApiConstants.PathMachineProductionGeneral, requestBuilder);
        }
        /// <summary>
        /// Descarga las paradas.
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="dateFrom"></param>
        /// <param name="dateTo"></param>
        /// <returns></returns>
        public async Task<Response<ResponseListData<MachineStop>>> GetMachineStops (string machineId, DateTime dateFrom, DateTime dateTo) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true);
            requestBuilder.Add ("MachineId", machineId);
            requestBuilder.Add ("Type", "0,2"); //Nunca decl y eventual;
            requestBuilder.Add ("DateTimeFrom", dateFrom, true);
            requestBuilder.Add ("DateTimeTo", dateTo, true);
            requestBuilder.Add ("OrderCol", "StartDate");
            requestBuilder.Add ("OrderDir", "asc");
            // A fixed limit of 100000, passed as ulong, asks for up to that many stops in one
            // call, with no paging.
            requestBuilder.Add ("Limit", 100000ul);
            return await DoGet<ResponseListData<MachineStop>> (ApiConstants.PathMachineStops, requestBuilder);
        }
        /// <summary>
        /// Descarga los usuarios.
        /// </summary>
        /// <param name="claimId"></param>
        /// <param name="lastModified"></param>
        /// <returns></returns>
        public async Task<Response<ResponseListData<User>>> GetUsers (string claimId = "", DateTime? lastModified = null) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true);
            // Both filters are optional: a blank claimId and a null lastModified add nothing,
            // leaving only the ordering by Updated.
            requestBuilder.Add ("OrderCol", "Updated");
            if (!string.IsNullOrWhiteSpace (claimId)) {
                requestBuilder.Add ("ClaimId", claimId);
            }
            if (lastModified.HasValue) {
                requestBuilder.Add ("UpdatedFrom", lastModified, true);
            }
            return await DoGet<ResponseListData<User>> (ApiConstants.PathUser, requestBuilder);
        }
        /// <summary>
        /// Descarga las máquinas.
        /// </summary>
        /// <param name="lastModified"></param>
        /// <returns></returns>
        public async Task<Response<ResponseListData<Machine>>> GetMachines (DateTime? lastModified = null) {
            RequestBuilder requestBuilder = CreateRequestBuilder (true);
            requestBuilder.Add ("OrderCol", "Updated");
            if (lastModified.HasValue) {
                requestBuilder.Add ("UpdatedFrom", lastModified, true);
            }
            // Machines come from the Machinev2 path, with the same optional UpdatedFrom filter as
            // GetUsers but no ClaimId.
            return await DoGet<ResponseListData<Machine>> (ApiConstants.PathMachinev2, requestBuilder);
        }
    }

}
