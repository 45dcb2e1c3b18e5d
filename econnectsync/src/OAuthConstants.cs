namespace econnect.sync
{
    public static class OAuthConstants
    {
        /// <summary>
        /// A writable static, like ApiConstants.BaseUrl, so the config can point it elsewhere.
        /// </summary>
        public static string BaseUrl = "https://auth.service.example/connect/";
        public const string ClientSecret = "CLIENT_SECRET_PLACEHOLDER";
        /// <summary>
        /// offline_access asks the server for a refresh token.
        /// </summary>
        public const string Scope = "econnect-api offline_access";
        /// <summary>
        /// BaseUrl ends with a slash, so the endpoint names are appended directly.
        /// </summary>
        public static string AuthorizeUrl => BaseUrl + "authorize";
        public static string AccessTokenUrl => BaseUrl + "token";
    }
}
