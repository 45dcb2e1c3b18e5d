/*
 * Sends JSON requests over one HttpClient with a 15-second timeout and returns each outcome as a
 * Response<T>. A caller builds a RequestBuilder, SetRequestHeaders copies its headers onto the
 * shared client, and DoGet, DoPost or DoPut sends to ApiConstants.BaseUrl plus the path and
 * deserializes the body with Newtonsoft.Json. Each of these methods catches its exceptions and
 * maps them, like failed status codes, to a status code and a message from one of the
 * CreateConnectionErrorMsg overloads. LoginAsync stores the token type and group token that later
 * Authorization headers are built from, so it has to succeed before authorized calls.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Raldanor.EConnect
{
    //Interfaces
    public interface IApiClient
    {
        string TokenType { get; }
        string AccessToken { get; }

        /// <summary>
        /// ApiClient keeps the issued token and its type after a successful login and clears them
        /// after a failed one.
        /// </summary>
        Task<Response<ResponseLogin>> LoginAsync(string username, string password);
    }

    public class ApiClient : IApiClient
    {
        /// <summary>
        /// One instance serves every request, and its default headers carry each request's headers,
        /// so SetRequestHeaders resets them before every send.
        /// </summary>
        private HttpClient client;
        public string TokenType { get; private set; }
        public string AccessToken { get; private set; }
        /// <summary>
        /// Set by LoginAsync, and the fallback in CreateRequestBuilder when AccessToken is empty.
        /// </summary>
        public string AccessGroupToken { get; private set; }

        public ApiClient()
        {
            client = new HttpClient();
            // A request that runs past this limit ends in a TaskCanceledException, which the Do
            // methods report as RequestTimeout.
            client.Timeout = TimeSpan.FromSeconds(15);
        }

        /// <summary>
        /// Used when a GET succeeds with an empty body, so it carries no status detail.
        /// </summary>
        private string CreateConnectionErrorMsg()
        {
            return "ConnectionError";
        }

        /// <summary>
        /// Prefers the server error code found in the reason phrase; otherwise it gives the phrase
        /// and the status, e.g. "ConnectionError =&gt; Not Found (NotFound)".
        /// </summary>
        private string CreateConnectionErrorMsg(System.Net.Http.HttpResponseMessage response)
        {
            string end4ErrorMsg = ParseEND4ServerError(response);
            if (!string.IsNullOrEmpty(end4ErrorMsg))
                return end4ErrorMsg;

            string errorMsg = response?.ReasonPhrase ?? string.Empty;
            return $"ConnectionError => {errorMsg} ({response?.StatusCode})";
        }

        /// <summary>
        /// Takes the text before the first hyphen of the reason phrase as an error code, so "401 -
        /// Bad credentials" yields "End4Server_401". A phrase with no hyphen, one that starts with
        /// a hyphen (index 0) or any exception, such as from a null response, gives an empty
        /// string.
        /// </summary>
        private string ParseEND4ServerError(System.Net.Http.HttpResponseMessage response)
        {
            try
            {
                var responseStr = response.ReasonPhrase;
                if (!string.IsNullOrWhiteSpace(responseStr))
                {
                    var separatorIdx = responseStr.IndexOf("-", StringComparison.Ordinal);
                    if (separatorIdx > 0)
                    {
                        return $"End4Server_{responseStr.Substring(0, separatorIdx).Trim()}";
                    }
                }

                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// Interpolating ex calls its ToString, so the message holds the exception type, message
        /// and stack trace.
        /// </summary>
        private string CreateConnectionErrorMsg(Exception ex)
        {
            return $"ConnectionError => {ex}";
        }

        /// <summary>
        /// AccessToken is used when it is non-empty, otherwise AccessGroupToken. The header value
        /// has the form "TokenType token", which SetRequestHeaders splits on spaces.
        /// </summary>
        private RequestBuilder CreateRequestBuilder(bool addAuthorization, object val = null)
        {
            RequestBuilder request = new RequestBuilder(val);
            if (addAuthorization)
                request.AddHeader("Authorization", TokenType + " " + (!string.IsNullOrEmpty(AccessToken) ? AccessToken : AccessGroupToken));
            return request;
        }

        /// <summary>
        /// Like CreateRequestBuilder, but it always sends AccessGroupToken.
        /// </summary>
        private RequestBuilder CreateRequestBuilderWorker(bool addAuthorization, object val = null)
        {
            RequestBuilder request = new RequestBuilder(val);
            if (addAuthorization)
                request.AddHeader("Authorization", TokenType + " " + AccessGroupToken);
            return request;
        }

        private void SetRequestHeaders(RequestBuilder requestBuilder)
        {
            // Without this clear, headers from the previous request would stay on the shared
            // client and go out with this one.
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Authorization = null;
            foreach (string header in requestBuilder.Headers.Keys)
            {
                if (header == "Authorization")
                {
                    string authTypeAndValue = requestBuilder.Headers[header];
                    // "Bearer abc" becomes scheme "Bearer" and parameter "abc"; only the first two
                    // space-separated parts are used.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(authTypeAndValue.Split(' ')[0], authTypeAndValue.Split(' ')[1]);
                }
                else
                {
                    string headerValue = requestBuilder.Headers[header];
                    client.DefaultRequestHeaders.Add(header, headerValue);
                }
            }
        }

        private StringContent CreatePostRequest(RequestBuilder requestBuilder)
        {
            // The body is the builder's single value object if one was given, otherwise its named
            // values, as UTF-8 JSON.
            return new StringContent(requestBuilder.ToJsonString(), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Appends the builder's values as a query string. Unlike DoPost and DoPut, an empty body
        /// on a success status is reported as a failure with NoContent.
        /// </summary>
        private async Task<Response<T>> DoGet<T>(string url, RequestBuilder requestBuilder) where T : IBaseResponse
        {
            try
            {
                SetRequestHeaders(requestBuilder);
                Uri uri = new Uri(ApiConstants.BaseUrl + url + requestBuilder.ToQueryString());
                HttpResponseMessage response = await client.GetAsync(uri);
                if (response.IsSuccessStatusCode == false)
                {
                    return new Response<T>(false, response.StatusCode, CreateConnectionErrorMsg(response));
                }
                else
                {
                    var responseStr = await response.Content.ReadAsStringAsync();
                    if (string.IsNullOrWhiteSpace(responseStr))
                    {
                        return new Response<T>(false, HttpStatusCode.NoContent, CreateConnectionErrorMsg());
                    }
                    else
                    {
                        JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
                        // The compact pattern, with an optional fraction and zone, lets Newtonsoft
                        // read date strings written without separators.
                        jsonSettings.DateFormatString = "yyyyMMddTHHmmss.FFFFFFFK";
                        T retData = JsonConvert.DeserializeObject<T>(responseStr, jsonSettings);
                        return new Response<T>(retData, response.StatusCode);
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                // Any other exception, including a malformed URI or bad JSON, falls to the next
                // catch and is reported as ServiceUnavailable.
                return new Response<T>(false, HttpStatusCode.RequestTimeout, CreateConnectionErrorMsg(ex));
            }
            catch (Exception ex)
            {
                return new Response<T>(false, HttpStatusCode.ServiceUnavailable, CreateConnectionErrorMsg(ex));
            }
        }

        /// <summary>
        /// Sends the builder as a JSON body and parses the reply without the date pattern. An empty
        /// body on a success status still counts as success, with Data left null.
        /// </summary>
        private async Task<Response<T>> DoPost<T>(string url, RequestBuilder requestBuilder) where T : BaseResponse
        {
            try
            {
                SetRequestHeaders(requestBuilder);
                StringContent content = CreatePostRequest(requestBuilder);
                Uri uri = new Uri(ApiConstants.BaseUrl + url);
                HttpResponseMessage response = await client.PostAsync(uri, content);
                if (response.IsSuccessStatusCode == false)
                {
                    return new Response<T>(false, response.StatusCode, CreateConnectionErrorMsg(response));
                }
                else
                {
                    var responseStr = await response.Content.ReadAsStringAsync();
                    if (string.IsNullOrWhiteSpace(responseStr))
                    {
                        return new Response<T>(default(T), response.StatusCode);
                    }
                    else
                    {
                        return new Response<T>(JsonConvert.DeserializeObject<T>(responseStr), response.StatusCode);
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                return new Response<T>(false, HttpStatusCode.RequestTimeout, CreateConnectionErrorMsg(ex));
            }
            catch (Exception ex)
            {
                return new Response<T>(false, HttpStatusCode.ServiceUnavailable, CreateConnectionErrorMsg(ex));
            }

        }

        /// <summary>
        /// Same flow as DoPost, sent as PUT.
        /// </summary>
        private async Task<Response<T>> DoPut<T>(string url, RequestBuilder requestBuilder) where T : BaseResponse
        {
            try
            {
                SetRequestHeaders(requestBuilder);
                StringContent content = CreatePostRequest(requestBuilder);
                Uri uri = new Uri(ApiConstants.BaseUrl + url);
                HttpResponseMessage response = await client.PutAsync(uri, content);
                if (response.IsSuccessStatusCode == false)
                {
                    return new Response<T>(false, response.StatusCode, CreateConnectionErrorMsg(response));
                }
                else
                {
                    var responseStr = await response.Content.ReadAsStringAsync();
                    if (string.IsNullOrWhiteSpace(responseStr))
                    {
                        return new Response<T>(default(T), response.StatusCode);
                    }
                    else
                    {
                        return new Response<T>(JsonConvert.DeserializeObject<T>(responseStr), response.StatusCode);
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                return new Response<T>(false, HttpStatusCode.RequestTimeout, CreateConnectionErrorMsg(ex));
            }
            catch (Exception ex)
            {
                return new Response<T>(false, HttpStatusCode.ServiceUnavailable, CreateConnectionErrorMsg(ex));
            }

        }

        /// <summary>
        /// Sent without an Authorization header. The body serializes the three named values:
        /// {"grant_type":"password","Username":…,"Password":…}.
        /// </summary>
        public async Task<Response<ResponseLogin>> LoginAsync(string username, string password)
        {
            RequestBuilder builder = CreateRequestBuilder(false, null);
            builder.Add("grant_type", "password");
            builder.Add("Username", username);
            builder.Add("Password", password);
            var response = await this.DoPost<ResponseLogin>(ApiConstants.PathPublicLogin, builder);
            if (response.Success)
            {
                // The stored pair feeds later Authorization headers; a failure clears both.
                this.AccessGroupToken = response.Data.AccessToken;
                this.TokenType = response.Data.TokenType;
            }
            else
            {
                this.AccessGroupToken = string.Empty;
                this.TokenType = string.Empty;
            }

            return response;
        }
    }
}
