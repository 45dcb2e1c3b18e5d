using System.Net;

namespace econnect.sync
{
    /// <summary>
    /// The outcome of one API call. Test Success rather than Data: a success may carry null Data,
    /// and a failure carries the error text in ErrorDescription.
    /// </summary>
    public class Response<T> where T : IBaseResponse
    {
        public bool Success { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorDescription { get; set; }
        public string ErrorCode { get; set; }
        public T Data { get; set; }

        public Response(bool success, HttpStatusCode statusCode, string msg)
        {
            Success = success;
            StatusCode = statusCode;
            ErrorDescription = msg;
        }

        public Response(T data, HttpStatusCode statusCode)
        {
            Success = true;
            StatusCode = statusCode;
            Data = data;
        }
    }
}
