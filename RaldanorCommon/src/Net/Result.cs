/*
 * Outcome of an operation: a ResultType, an optional message and a collection of result sets. It
 * maps to a Result element whose Type and Message are attributes and whose ResultSet children hold
 * the data. ResultType and ResultSetCollection come from overridable factories.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;

namespace Raldanor.Common.Net
{
    public class Result: ConnectionMessage
    {
        private ResultType _type;
        public ResultType Type
        {
            get
            {
                return _type;
            }

            set
            {
                _type = value;
            }
        }

        private string _message = String.Empty;
        public string Message
        {
            get
            {
                return _message;
            }

            set
            {
                _message = value;
            }
        }

        /// <summary>
        /// The collection made by this initializer is replaced in both constructors by
        /// CreateResultSetCollection, so a subclass override decides the actual collection type.
        /// </summary>
        private ResultSetCollection _resultsSets = new ResultSetCollection();
        public ResultSetCollection ResultsSets
        {
            get
            {
                return _resultsSets;
            }
        }

        public Result()
        {
            this._type = CreateResultType();
            this._resultsSets = CreateResultSetCollection();
        }

        public Result(ResultType type)
        {
            // Keeps the caller's ResultType object as given rather than making one through
            // CreateResultType.
            this._type = type;
            this._resultsSets = CreateResultSetCollection();
        }

        protected virtual ResultType CreateResultType()
        {
            return new ResultType();
        }

        protected virtual ResultSetCollection CreateResultSetCollection()
        {
            return new ResultSetCollection();
        }

        public override void LoadFromXml(XmlNode xmlParentNode)
        {
            if (xmlParentNode.Attributes.Count == 0)
            {
                throw new XmlException("Atributs del node result no definits");
            }

            Boolean tDefined = false;

            // Attribute names are matched case-insensitively; Message is optional and, when
            // absent, the previous message is kept.
            foreach (XmlAttribute a in xmlParentNode.Attributes)
            {
                if (a.Name.ToUpper() == "Type".ToUpper())
                {
                    _type.ParseFromString(a.Value);
                    tDefined = true;
                }
                else if (a.Name.ToUpper() == "Message".ToUpper())
                {
                    _message = a.Value;
                }                
            }

            if (tDefined == false)
            {
                throw new XmlException("Tipus de resultat no definit");
            }

            // Clearing first lets the same Result be loaded again without mixing in older result
            // sets.
            _resultsSets.Clear();
            _resultsSets.LoadFromXml(xmlParentNode);
        }

        public override string GetXml()
        {
            // Produces for example <Result Type="..." Message="..."> with the result sets inside;
            // only the message goes through ParseXmlValue.
            string retXml = "<{0} {1}=\"{3}\" {2}=\"{4}\">\r\n" +
                            "{5}" +
                            "</{0}>\r\n";

            return String.Format(retXml,
                                            "Result",                                            
                                            "Type",
                                            "Message",
                                            this._type.ToString(),
                                            ConnectionMessage.ParseXmlValue(_message),
                                            _resultsSets.GetXml());
        }
    }
}
