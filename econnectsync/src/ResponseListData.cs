using System.Collections.Generic;

namespace econnect.sync.Api.Response
{
    /// <summary>
    /// The envelope of the API's list answers: the items of the requested page.
    /// </summary>
    public class ResponseListData<T> : IBaseResponse
    {
        public List<T> Data { get; set; } = new List<T>();
    }
}
