/*
 * Defines the wrapper ApiClient returns and the payloads it deserializes into. Response<T> carries
 * success, status, message and data, and the IBaseResponse constraint admits only response types,
 * list responses included.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;

namespace Raldanor.EConnect
{
    public class BaseResponse : IBaseResponse, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class Response<T> where T : IBaseResponse
    {
        public bool Success { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string Msg { get; set; }
        public T Data { get; set; }
        /// <summary>
        /// Failure form: Data stays at its default, null for reference types.
        /// </summary>
        public Response(bool success, HttpStatusCode statusCode, string msg) { this.Success = success; this.StatusCode = statusCode; this.Msg = msg; this.Data = default(T); }
        /// <summary>
        /// Any data, even null, marks the response successful with an empty message.
        /// </summary>
        public Response(T data, HttpStatusCode statusCode = HttpStatusCode.OK) { this.Success = true; this.StatusCode = statusCode; this.Msg = string.Empty; this.Data = data; }
    }

    /// <summary>
    /// Lets a JSON array be deserialized as a response, since the list type itself implements
    /// IBaseResponse.
    /// </summary>
    public class ListResponse<T> : List<T>, IBaseResponse where T : IBaseResponse
    {

    }

    /// <summary>
    /// Filled by Newtonsoft, which matches JSON names to these properties.
    /// </summary>
    public class ResponseLogin : BaseResponse
    {
        public string Id { get; set; }
        public string AccessToken { get; set; }
        public string Name { get; set; }
        public string UserName { get; set; }
        public string TokenType { get; set; }
        public long ExpiresIn { get; set; }
        public DateTime Issued { get; set; }
        public DateTime Expires { get; set; }
        public string Claim { get; set; }
    }
}
