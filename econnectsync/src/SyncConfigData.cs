using System;

namespace econnect.sync
{
    /// <summary>
    /// Auth, Trigger and WebSocket are created by default, while the arrays stay null until they
    /// are assigned.
    /// </summary>
    public class SyncConfigData
    {
        public SyncConfigDataAuth Auth { get; set; } = new SyncConfigDataAuth();

        public DataSource[] DataSources { get; set; }

        public SyncItemInput[] Input { get; set; }

        public SyncItemOutput[] Output { get; set; }

        public SyncConfigTrigger Trigger { get; set; } = new SyncConfigTrigger();

        public WebSocketConfigData WebSocket { get; set; } = new WebSocketConfigData();
    }

    public class SyncConfigDataAuth
    {
        public string ClientId { get; set; }

        public string RefreshToken { get; set; }

        public string AccessToken { get; set; }

        /// <summary>
        /// A null value means the expiry time is not known.
        /// </summary>
        public DateTime? ExpiresUtc { get; set; }

        /// <summary>
        /// Optional base address of the REST API; unset keeps ApiConstants.BaseUrl.
        /// </summary>
        public string ApiUrl { get; set; }

        /// <summary>
        /// Optional base address of the OAuth endpoints; unset keeps OAuthConstants.BaseUrl.
        /// </summary>
        public string AuthUrl { get; set; }
    }

    public class WebSocketConfigData
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string ProductionStatusChangedScriptPath { get; set; }

        /// <summary>
        /// Optional base address of the API that logs the websocket client in.
        /// </summary>
        public string ApiUrl { get; set; }

        /// <summary>
        /// Optional address of the websocket.
        /// </summary>
        public string Url { get; set; }
    }

    public class SyncConfigTrigger
    {
        public SyncConfigTriggerType Type { get; set; }
        
        public string Parameter { get; set; }
    }
}
