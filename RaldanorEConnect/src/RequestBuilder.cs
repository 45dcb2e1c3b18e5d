using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace Raldanor.EConnect
{
    /// <summary>
    /// Builder for a request
    /// </summary>
    public class RequestBuilder
    {
        /// <summary>
        /// Dictionary with all values to be sent to server
        /// </summary>
        private Dictionary<string, object> mValues = new Dictionary<string, object>();

        /// <summary>
        /// Dictionary of all headers to be added in the request
        /// </summary>
        private Dictionary<string, string> mHeaders = new Dictionary<string, string>();

        /// <summary>
        /// Object with a value to be sent to the server for post methods
        /// </summary>
        private object mValue;

        /// <summary>
        /// Getter for additional headers 
        /// </summary>
        public Dictionary<string, string> Headers
        {
            // Returns the live dictionary, so callers can change headers after construction.
            get { return mHeaders; }
        }
        /// <summary>
        /// Constructor for RequestBuilder without a value to be sended in request
        /// </summary>
        public RequestBuilder()
        {

        }

        /// <summary>
        /// Constructor for RequestBuilder with value to be sended in request
        /// </summary>
        /// <param name="val">Contains an object that is it to be send as body of request</param>
        public RequestBuilder(object val)
        {
            // When val is not null it becomes the whole JSON body, and values added with Add are
            // left out of ToJsonString. ToQueryString still uses them.
            mValue = val;
        }

        /// <summary>
        /// Chars to be escaped in the request url
        /// </summary>
        /// <param name="value">Value to be escaped</param>
        /// <returns>Escaped value</returns>
        private string UrlEncodeParameter(string value)
        {
            string retValue = string.Empty;
            if (value != null)
            {
                retValue = value.Trim();
                retValue = Uri.EscapeDataString(retValue);
            }
            return retValue;
        }

        /// <summary>
        /// Adding custom header to request
        /// </summary>
        /// <param name="name"></param>
        /// <param name="val"></param>
        public void AddHeader(string name, string val)
        {
            // Dictionary.Add throws ArgumentException on a duplicate name; the Add overloads
            // behave the same way.
            mHeaders.Add(name, val);
        }

        /// <summary>
        /// Adding a string value to be sended in request
        /// </summary>
        /// <param name="name">Name of the value to be sended</param>
        /// <param name="val">String value to be sended</param>
        public void Add(string name, string val)
        {
            mValues.Add(name, val);
        }

        /// <summary>
        /// Adding a unsigned short value to be sended in request
        /// </summary>
        /// <param name="name">Name of the value to be sended</param>
        /// <param name="val">Unsigned short value to be sended</param>
        internal void Add(string name, ushort val)
        {
            mValues.Add(name, val);
        }

        /// <summary>
        /// Adding an unsigned long value to be sended in request
        /// </summary>
        /// <param name="name">Name of the value to be sended</param>
        /// <param name="val">Unsigned long value to be sended</param>
        internal void Add(string name, ulong val)
        {
            mValues.Add(name, val);
        }

        /// <summary>
        /// Adding an object value to be sended in request
        /// </summary>
        /// <param name="name">Name of the value to be sended</param>
        /// <param name="obj">Object value to be sended</param>
        internal void Add(string name, object obj)
        {
            mValues.Add(name, obj);
        }

        /// <summary>
        /// Convets a boolean value to a short value. 1 for true and 0 for false
        /// </summary>
        /// <param name="val">Boolean value</param>
        /// <returns>1 for true and 0 for false</returns>
        internal short BoolToShort(bool val)
        {
            return (short)(val ? 1 : 0);
        }

        /// <summary>
        /// Adding an DateTime value to be sended in request
        /// </summary>
        /// <param name="name">Name of the value to be sended</param>
        /// <param name="val">nullable DateTime value to be sended</param>
        /// <param name="withTime"> 1 if should be sended data with time or 0 if should send only the date </param>
        internal void Add(string name, DateTime? val, bool withTime)
        {
            if (val != null)
            {
                if (withTime == true)
                {
                    Add(name, val.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                }
                else
                {
                    Add(name, val.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }

            }
            else
            {
                Add(name, string.Empty);
            }

        }

        /// <summary>
        /// Clears all the values from the request builder
        /// </summary>
        public void Clear()
        {
            // Only the values are cleared; headers and the body object stay.
            mValues.Clear();
        }


        /// <summary>
        /// Create the request string with the right formatting for a GET HTTP request.
        /// </summary>
        /// <returns>String with formatted path with all values for the GET HTTP request</returns>
        public string ToQueryString()
        {
            string retValue = "?";

            foreach (string value in mValues.Keys)
            {
                if (mValues[value] != null)
                {
                    retValue += UrlEncodeParameter(value) + "=" + UrlEncodeParameter(mValues[value].ToString()) + "&";
                }
                else
                {
                    retValue += UrlEncodeParameter(value) + "=" + "&";
                }

            }
            return retValue;
        }

        /// <summary>
        /// Create string as json string.
        /// </summary>
        /// <returns>Json string with the body value or with all added values</returns>
        public string ToJsonString()
        {
            if (mValue != null)
                return JsonConvert.SerializeObject(mValue);
            return JsonConvert.SerializeObject(mValues);
        }

    }
}
