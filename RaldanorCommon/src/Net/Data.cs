/*
 * Holds one named string value and converts it to and from a Data XML element. The typed
 * constructors turn numbers, dates and booleans into text, using the es-ES number and date formats
 * or "1"/"0". DataCollection's typed getters read the text back with the same rules. LoadFromXml
 * takes the name from the Name attribute and the value from the first child's text, and GetXml
 * writes the element back out.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Globalization;

namespace Raldanor.Common.Net
{
    public class Data: ConnectionMessage
    {
        private String _name = String.Empty;
        public String Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
            }
        }

        private String _value = String.Empty;
        public String Value
        {
            get
            {
                return _value;
            }

            set
            {
                _value = value;
            }
        }

        public Data()
        {
        }

        public static string ValidateXmlString(string value)
        {
            // Ampersand is replaced first so the entities added by the later replacements are not
            // escaped again; for example "a<b&c" becomes "a&lt;b&amp;c".
            string newvalue = value.Replace("&", "&amp;");
            newvalue = newvalue.Replace("<", "&lt;");
            newvalue = newvalue.Replace(">", "&gt;");
            newvalue = newvalue.Replace("\"", "&quot;");
            newvalue = newvalue.Replace("'", "&apos;");

            // Control characters 0 to 31 become '?', except tab (9), line feed (10) and carriage
            // return (13), which XML 1.0 allows in text.
            for(int i = 0; i < 32; i++)
            {
                if ((i != 9) && (i != 10) && (i != 13))
                {
                    newvalue = newvalue.Replace((char)i, '?');
                }                
            }

            return newvalue;
        }

        /// <summary>
        /// Keeps the value as given; GetXml escapes it through ParseXmlValue when writing.
        /// </summary>
        public Data(string name, string value)
        {
            _name = name;
            _value = value;
        }

        public Data(string name, Int16 value)
        {
            _name = name;
            _value = value.ToString();
        }

        public Data(string name, Int32 value)
        {
            _name = name;
            _value = value.ToString();
        }

        public Data(string name, Int64 value)
        {
            _name = name;
            _value = value.ToString();
        }

        public Data(string name, Decimal value)
        {
            // es-ES uses a comma as decimal separator, so 1.5m is stored as "1,5";
            // GetValueByNameDecimal parses with the same culture, so the value reads back
            // unchanged.
            System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("es-ES", false);

            _name = name;
            _value = value.ToString(provider.NumberFormat);
        }

        public Data(string name, Double value)
        {
            System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("es-ES", false);

            _name = name;
            _value = value.ToString(provider.NumberFormat);
        }

        public Data(string name, DateTime value)
        {
            _name = name;

            // DateTime.MinValue is stored as an empty string, and GetValueByNameDateTime maps an
            // empty value back to MinValue, so the pair round-trips.
            if (value != DateTime.MinValue)
            {
                DateTimeFormatInfo dtfi = new CultureInfo("es-ES", false).DateTimeFormat;

                this._value = value.ToString(dtfi);
            }
            else
            {
                _value = String.Empty;
            }
        }

        public Data(string name, Boolean value)
        {
            _name = name;

            // Booleans are stored as "1" or "0"; the reader treats only "1" as true.
            if (value == true)
            {
                _value = "1";
            }
            else
            {
                _value = "0";
            }
        }

        public override void LoadFromXml(XmlNode xmlParentNode)
        {
            // A node without attributes cannot carry Name, so it is rejected before the scan.
            if (xmlParentNode.Attributes.Count == 0)
            {
                throw new XmlException("Node Data sense atributs");
            }

            Boolean nDefined = false;

            foreach (XmlAttribute a in xmlParentNode.Attributes)
            {
                // The attribute name is compared case-insensitively; if several attributes match,
                // the last one wins.
                if (a.Name.ToUpper() == "Name".ToUpper())
                {
                    _name = a.Value;
                    nDefined = true;
                }
            }

            if (nDefined == false)
            {
                throw new XmlException("Node Data sense l'atribut Name definit");
            }

            // Only a text-like first child has a non-null Value; an element with no children, or
            // whose first child is an element, yields an empty value.
            if (xmlParentNode.HasChildNodes && xmlParentNode.FirstChild.Value != null)
            {
                _value = xmlParentNode.FirstChild.Value;
            }
            else
            {
                _value = String.Empty;
            }
        }

        public override string GetXml()
        {
            // Produces for example <Data Name="x">1,5</Data> followed by CRLF, with both name and
            // value passed through ParseXmlValue.
            string retXml = "<{0} {1}=\"{2}\">{3}</{0}>\r\n";
            
            return String.Format(retXml, 
                                            "Data",
                                            "Name",
                                            ConnectionMessage.ParseXmlValue(_name),
                                            ConnectionMessage.ParseXmlValue(_value));
        }
    }
}
