using Newtonsoft.Json;

namespace econnect.sync
{
    /// <summary>
    /// The OAuth token endpoint's answer to a refresh_token grant.
    /// </summary>
    public class RefreshTokenData : BaseResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// The server may rotate it, so it replaces the stored one.
        /// </summary>
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Seconds until the access token expires.
        /// </summary>
        [JsonProperty("expires_in")]
        public long ExpiresIn { get; set; }
    }
}
