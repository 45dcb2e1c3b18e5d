namespace econnect.sync
{
    /// <summary>
    /// Plain settable properties, no validation; either value may be null.
    /// </summary>
    public class WebSocketConfigDataAuth
    {
        // Summary:
        //     Get/Set UserName
        public string UserName { get; set; }
        
        // Summary:
        //     Get/Set Password
        public string Password { get; set; }

    }
}
