/*
 * Holds the REST and WebSocket addresses as mutable static fields, plus relative paths that
 * ApiClient appends to BaseUrl.
 */
namespace Raldanor.EConnect
{
    public static class ApiConstants
    {
        /// <summary>
        /// Paths are appended directly, so the trailing slash must stay.
        /// </summary>
        public static string BaseUrl = "https://api.service.example/api/";
        public static string WebSocketURL = "wss://api.service.example:4443/";
        
        //END4 REST SERVER
        #region Paths
        internal const string BasePathPublic = @"Public/";
        #endregion

        #region PUBLIC-PATHS

        #region Login

        internal const string PathPublicLogin = @"Public/Login/";

        #endregion Login

        #endregion PUBLIC-PATHS

    }
}
