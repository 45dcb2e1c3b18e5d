using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace econnect.sync
{
    public class RequestBuilder
    {
        private object mValue = null;
        /// <summary>
        /// Słownik wartości nagłówków
        /// </summary>
        public Dictionary<string, string> Headers
        {
            get
            {
                return mHeaders;
            }
        }
        /// <summary>
        /// Słownik wartości
        /// </summary>
        public Dictionary<string, object> Values
        {
            get
            {
                return mValues;
            }
        }
        private Dictionary<string, string> mHeaders = new Dictionary<string, string>();
        private Dictionary<string, object> mValues = new Dictionary<string, object>();
        /// <summary>
        /// Domyślny konstruktor klasy
        /// </summary>
        public RequestBuilder() { }
        /// <summary>
        /// Konstruktor inicjujący klasę wartościami z dowolnego obiektu
        /// </summary>
        /// <param name="val"></param>
        public RequestBuilder(object val) { mValue = val; }

        /// <summary>
        /// Enkoduje parametr tak aby nie popsuły się wartości ze znakami specjalnymi w QueryString
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string UrlEncodeParameter(string value)
        {
            string encoded = string.Empty;
            if (value != null)
            {
                // Names and values are trimmed before escaping, so leading and trailing spaces
                // never reach the query string.
                encoded = value.Trim();
                encoded = Uri.EscapeDataString(encoded);
            }

            return encoded;
        }

        /// <summary>
        /// Dodaje do słownika nagłówków wartość
        /// </summary>
        /// <param name="name"></param>
        /// <param name="val"></param>
        public void AddHeader(string name, string val)
        {
            // Dictionary.Add throws on a null or duplicate name, so each header name may be added
            // once.
            mHeaders.Add(name, val);
        }

        /// <summary>
        /// Dodaje parę nazwa i wartość
        /// </summary>
        /// <param name="name"></param>
        /// <param name="val"></param>
        public void Add(string name, string val)
        {
            // A duplicate or null name throws, as for headers.
            mValues.Add(name, val);
        }
        internal void Add(string name, ushort val)
        {
            mValues.Add(name, val);
        }
        internal void Add(string name, ulong val)
        {
            mValues.Add(name, val);
        }
        /// <summary>
        /// Dodaje parę nazwa i wartość
        /// </summary>
        /// <param name="name"></param>
        /// <param name="obj"></param>
        internal void Add(string name, object obj)
        {
            mValues.Add(name, obj);
        }
        internal short BoolToShort(bool val)
        {
            return (short)(val ? 1 : 0);
        }

        internal void Add(string name, DateTime? val, bool withTime)
        {
            if (val != null)
            {
                if (withTime)
                {
                    Add(name, val.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
                }
                else
                {
                    Add(name, val.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
            }
            else
            {
                // A missing date is stored as an empty string rather than left out, so the
                // parameter is still sent.
                Add(name, String.Empty);
            }
        }

        /// <summary>
        /// Czyśći zbiór wartości
        /// </summary>
        public void Clear()
        {
            // Only values are cleared; headers stay.
            mValues.Clear();
        }

        /// <summary>
        /// Tworzy listę parametrów których wartości są enkodowane do QueryString
        /// </summary>
        /// <returns></returns>
        public string ToQueryString()
        {
            // The result always starts with "?" and every pair ends with "&", so no values give
            // just "?".
            string result = "?";
            foreach (string name in mValues.Keys)
            {
                // A null value is still sent, as "name=" with nothing after it.
                if (mValues[name] != null)
                {
                    result += UrlEncodeParameter(name) + "=" + UrlEncodeParameter(mValues[name].ToString()) + "&";
                }
                else
                {
                    result += UrlEncodeParameter(name) + "=&";
                }
            }

            return result;
        }

        /// <summary>
        /// Zwraca parametry w postaci łańcucha Json
        /// </summary>
        /// <returns></returns>
        public string ToJsonString()
        {
            string result = null;

            // A supplied object takes precedence, so for JSON anything added through Add or Values
            // is ignored while it is set.
            if (mValue != null)
            {
                result = JsonConvert.SerializeObject(mValue);
            }
            else
            {
                result = JsonConvert.SerializeObject(mValues);
            }

            return result;
        }
    }
}
