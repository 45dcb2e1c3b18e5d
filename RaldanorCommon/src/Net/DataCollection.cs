/*
 * Ordered list of Data items, stored in an ArrayList, with lookups by name and typed getters that
 * parse values back using the same formats Data's typed constructors write. Names are matched
 * case-insensitively and the first match wins. LoadFromXml reads Data elements from a run of
 * sibling nodes, and GetXml concatenates each item's XML in insertion order, so a collection
 * written and read back keeps its order.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Raldanor.Common.Net
{
    public class DataCollection: ConnectionMessage, ICollection<Data>
    {
        private ArrayList _data = new ArrayList();

        public Data this[int index]
        { 
            get {return (Data) _data[index];}
        }

        public int Count
        {
            get
            {
                return _data.Count;
            }

        }

        /// <summary>
        /// Returns the zero-based index the item was stored at; duplicate names are not checked,
        /// and lookups then find only the first.
        /// </summary>
        public int Add(Data data)
        {
            return _data.Add(data);
        }

        public void Clear()
        {
            _data.Clear();
        }

        public Boolean Exists(string name)
        {
            foreach (Data d in _data)
            {
                if (d.Name.ToUpper() == name.ToUpper())
                {
                    return true;
                }
            }

            return false;
        }

        public Data GetByName(string name)
        {
            foreach (Data d in _data)
            {
                if (d.Name.ToUpper() == name.ToUpper())
                {
                    return d;
                }
            }

            // An unmatched name yields a new empty Data rather than null, so GetValueByName
            // returns an empty string for it and each typed getter falls back to its default.
            return new Data();
        }

        public string GetValueByName(string name)
        {
            Data d = GetByName(name);

            if (d == null)
            {
                return String.Empty;
            }
            else
            {
                return d.Value;
            }
        }

        public DateTime GetValueByNameDateTime(string name)
        {
            DateTime retDate = DateTime.MinValue;
            String value = GetValueByName(name);

            // An empty or missing value returns DateTime.MinValue, matching how Data stores
            // MinValue; other text is parsed with the es-ES date format and throws FormatException
            // if it does not parse.
            if (value != String.Empty)
            {
                DateTimeFormatInfo dtfi = new CultureInfo("es-ES", false).DateTimeFormat;

                retDate = DateTime.Parse(value, dtfi);
            }

            return retDate;
        }

        public Int16 GetValueByNameInt16(string name)
        {
            Int16 retInt = 0;
            String value = GetValueByName(name);

            if (value != String.Empty)
            {
                // Parsed with the current culture; a value outside the Int16 range such as "70000"
                // throws OverflowException, and non-numeric text throws FormatException.
                retInt = Int16.Parse(value);
            }

            return retInt;
        }

        public Int32 GetValueByNameInt32(string name)
        {
            Int32 retInt = 0;
            String value = GetValueByName(name);

            if (value != String.Empty)
            {
                retInt = Int32.Parse(value);
            }

            return retInt;
        }

        public Int64 GetValueByNameInt64(string name)
        {
            Int64 retInt = 0;
            String value = GetValueByName(name);

            if (value != String.Empty)
            {
                retInt = Int64.Parse(value);
            }

            return retInt;
        }

        public Decimal GetValueByNameDecimal(string name)
        {
            // Parsed with es-ES so "1,5" reads back as 1.5, matching the Decimal constructor of
            // Data.
            CultureInfo provider = new CultureInfo("es-ES", false);
            Decimal retDecimal = 0;
            String value = GetValueByName(name);

            if (value != String.Empty)
            {
                retDecimal = Decimal.Parse(value, provider);
            }

            return retDecimal;
        }

        public Double GetValueByNameDouble(string name)
        {
            CultureInfo provider = new CultureInfo("es-ES", false);
            Double retDouble = 0;
            String value = GetValueByName(name);

            if (value != String.Empty)
            {
                retDouble = Double.Parse(value, provider);
            }

            return retDouble;
        }


        public Boolean GetValueByNameBool(string name)
        {
            String value = GetValueByName(name);

            // Only the exact string "1" is true; "0", "true", empty or missing all return false.
            if (value == "1")
            {
                return true;
            }
            else
            {
                return false;
            }            
        }

        #region ICollection<Data> Members

        /// <summary>
        /// Explicit interface version of Add that discards the index returned by the public Add.
        /// </summary>
        void ICollection<Data>.Add(Data item)
        {
            _data.Add(item);
        }

        public Boolean Contains(Data item)
        {
            return _data.Contains(item); 
        }

        public void CopyTo(Data[] array, int arrayIndex)
        {
            _data.CopyTo(array, arrayIndex);
        }

        public bool IsReadOnly
        {
            get 
            { 
                // Reflects the ArrayList, which is writable as created here, so this returns
                // false.
                return _data.IsReadOnly; 
            }
        }

        public bool Remove(Data item)
        {
            // ArrayList.Remove removes only the first element equal to the item.
            if (Contains(item))
            {
                _data.Remove(item);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Casts each stored object to Data as it is yielded, giving typed foreach through the
        /// generic interface.
        /// </summary>
        IEnumerator<Data> IEnumerable<Data>.GetEnumerator()
        {
            foreach (Data d in _data)
            {
                yield return d;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _data.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Starts at the given node itself and follows NextSibling, so callers pass the parent's
        /// first child; siblings not named Data (case-insensitive) are skipped. Items are appended
        /// without clearing the collection first.
        /// </summary>
        public override void LoadFromXml(XmlNode xmlFirstNode)
        {
            for (XmlNode n = xmlFirstNode; n != null; n = n.NextSibling)
            {
                if (n.Name.ToUpper() == "Data".ToUpper())
                {
                    Data d = new Data();

                    d.LoadFromXml(n);

                    Add(d);
                }
            }
        }

        public override string GetXml()
        {
            string retXml = string.Empty;

            foreach (Data d in _data)
            {
                retXml += d.GetXml();
            }

            return retXml;
        }
    }
}
