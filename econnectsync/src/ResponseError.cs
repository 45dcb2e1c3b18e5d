using Newtonsoft.Json;

namespace econnect.sync.Api.Response
{
    /// <summary>
    /// The JSON body of a refused request, as the OAuth endpoint sends it.
    /// </summary>
    public class ResponseError
    {
        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }

        [JsonProperty("error")]
        public string ErrorCode { get; set; }
    }
}
