/*
 * A field-name-to-value dictionary with typed getters that tolerate key case and string input.
 * Each getter finds the key through ValidateKey. A null value, or an empty string, gives null.
 * Other strings are parsed, and anything else goes through Convert. A missing key gives defValue,
 * or an empty string from the string getter, so a stored null and a missing key give different
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace econnect.sync
{
    public class Row : Dictionary<string, object>
    {
        enum ValidateKeyType
        {
            None, Lower, Upper
        }

        public const string DateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Strings are parsed against this pattern exactly: four-digit year, month, day, a space,
        /// then 24-hour time to the second, with no fraction or zone.
        /// </summary>
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public Row() :
            base()
        {
        }

        public Row(Row other) :
            base(other)
        {
        }

        public Row(IDictionary<string, object> other) :
            base(other)
        {
        }

        /// <summary>
        /// A missing key gives an empty string but a stored null gives null. Non-strings go through
        /// Convert.ToString, which formats numbers in the current culture.
        /// </summary>
        public string GetValueForKeyAsString(string key)
        {
            if (ValidateKey(ref key))
            {
                if (this[key] == null)
                {
                    return null;
                }

                if (this[key] is string)
                {
                    return (string)this[key];
                }

                return Convert.ToString(this[key]);
            }

            return string.Empty;
        }

        /// <summary>
        /// Strings are tried first as "true"/"false", ignoring case. They are then tried as an
        /// integer, where only 1 is true, so "0" and "2" are false. Any other string goes to
        /// Convert.ToBoolean, which throws on text such as "yes". For non-strings, any nonzero
        /// number is true.
        /// </summary>
        public bool? GetValueForKeyAsBool(string key, bool? defValue = null)
        {
            if (ValidateKey(ref key))
            {
                if (this[key] == null)
                {
                    return null;
                }

                if (this[key] is string)
                {
                    if ((string)this[key] == string.Empty)
                    {
                        return null;
                    }

                    bool res;
                    if (bool.TryParse((string)this[key], out res))
                    {
                        return res;
                    }

                    int intRes;
                    if (int.TryParse((string)this[key], out intRes))
                    {
                        return intRes == 1;
                    }
                }

                return Convert.ToBoolean(this[key]);
            }

            return defValue;
        }

        /// <summary>
        /// Strings are parsed with short.Parse in the current culture, so non-numeric or
        /// out-of-range text throws instead of giving defValue.
        /// </summary>
        public short? GetValueForKeyAsShort(string key, short? defValue = null)
        {
            if (ValidateKey(ref key))
            {
                if (this[key] == null)
                {
                    return null;
                }

                if (this[key] is string)
                {
                    if ((string)this[key] == string.Empty)
                    {
                        return null;
                    }

                    return short.Parse((string)this[key]);
                }

                return Convert.ToInt16(this[key]);
            }

            return defValue;
        }

        /// <summary>
        /// Same rules as the short getter, using the int range.
        /// </summary>
        public int? GetValueForKeyAsInt(string key, int? defValue = null)
        {
            if (ValidateKey(ref key))
            {
                if (this[key] == null)
                {
                    return null;
                }

                if (this[key] is string)
                {
                    if ((string)this[key] == string.Empty)
                    {
                        return null;
                    }

                    return int.Parse((string)this[key]);
                }

                return Convert.ToInt32(this[key]);
            }

            return defValue;
        }

        /// <summary>
        /// Same rules as the short getter, using the long range.
        /// </summary>
        public long? GetValueForKeyAsLong(string key, long? defValue = null)
        {
            if (ValidateKey(ref key))
            {
                if (this[key] == null)
                {
                    return null;
                }

                if (this[key] is string)
                {
                    if ((string)this[key] == string.Empty)
                    {
                        return null;
                    }

                    return long.Parse((string)this[key]);
                }

                return Convert.ToInt64(this[key]);
            }

            return defValue;
        }

        public float? GetValueForKeyAsFloat(string key, float? defValue = null)
        {
            if (ValidateKey(ref key))
            {
                if (this[key] == null)
                {
                    return null;
                }

                if (this[key] is string)
                {
                    if ((string)this[key] == string.Empty)
                    {
                        return null;
                    }

                    // Commas become dots before an invariant parse, so "1,5" and "1.5" both give
                    // 1.5. Text with both separators, such as "1.234,5", becomes "1.234.5" and
                    // throws.
                    return float.Parse(((string)this[key]).Replace(',', '.'), CultureInfo.InvariantCulture);
                }

                return Convert.ToSingle(this[key]);
            }

            return defValue;
        }

        public double? GetValueForKeyAsDouble(string key, double? defValue = null)
        {
            if (ValidateKey(ref key))
            {
                if (this[key] == null)
                {
                    return null;
                }

                if (this[key] is string)
                {
                    if ((string)this[key] == string.Empty)
                    {
                        return null;
                    }

                    // Same comma handling as the float getter, with double precision.
                    return double.Parse(((string)this[key]).Replace(',', '.'), CultureInfo.InvariantCulture);
                }

                return Convert.ToDouble(this[key]);
            }

            return defValue;
        }

        public DateTime? GetValueForKeyAsDateTime(string key, DateTime? defValue = null)
        {
            if (ValidateKey(ref key))
            {
                if (this[key] == null)
                {
                    return null;
                }

                if (this[key] is string)
                {
                    if ((string)this[key] == string.Empty)
                    {
                        return null;
                    }

                    // A string that does not match DateTimeFormat gives defValue.
                    return ParseStringAsDateTime((string)this[key], defValue);
                }
                else if (this[key] is DateTime)
                {
                    return (DateTime?)this[key];
                }

                // A value that is neither a string nor a DateTime, such as a number, gives null
                // rather than defValue.
                return null;
            }

            return defValue;
        }

        private DateTime? ParseStringAsDateTime(string s, DateTime? defValue)
        {
            DateTime dt;
            if (DateTime.TryParseExact(s, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt;
            }

            return defValue;
        }

        /// <summary>
        /// Matches the key exactly, without ValidateKey, so setting "code" when "Code" exists adds
        /// a second entry.
        /// </summary>
        public void SetValue(string key, object val)
        {
            if (this.ContainsKey(key))
            {
                this[key] = val;
            }
            else
            {
                Add(key, val);
            }
        }

        public override string ToString()
        {
            // Gives "Key=Value" pairs joined by " | "; a null value leaves nothing after "=".
            return string.Join(" | ", this.Select(x => x.Key + "=" + (x.Value?.ToString())));
        }

        /// <summary>
        /// Tries the key as given, then lower-cased, then upper-cased, and leaves the form it tried
        /// last in key, which callers use as the index. For example, a stored "CODE" asked for as
        /// "Code" misses as "code" and then matches as "CODE". A stored mixed-case key such as
        /// "WorkOrder" matches only when asked for exactly.
        /// </summary>
        public bool ValidateKey(ref string key)
        {
            if (this.ContainsKey(key))
            {
                return true;
            }

            key = key.ToLower();
            if (this.ContainsKey(key))
            {
                return true;
            }

            key = key.ToUpper();
            return this.ContainsKey(key);
        }
    }
}
