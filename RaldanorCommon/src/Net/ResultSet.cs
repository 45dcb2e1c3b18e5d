/*
 * One block of returned data: the Source it came from and a non-empty DataCollection, mapped to a
 * ResultSet element with a Source child and Data children. Loading fails unless both a Source with
 * text and at least one Data element are present.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;

namespace Raldanor.Common.Net
{
    public class ResultSet: ConnectionMessage
    {
        private DataCollection _data = new DataCollection();

        public DataCollection Data
        {
            get
            {
                return _data;
            }
        }

        private OperationSource _source;
        public OperationSource Source
        {
            get
            {
                return _source;
            }

            set
            {
                _source = value;
            }
        }

        public ResultSet()
        {
            // Only the parameterless constructor uses the factory; the other keeps the Source
            // passed in.
            _source = CreateOperationSource();
        }

        public ResultSet(OperationSource source)
        {
            this._source = source;
        }

        protected virtual OperationSource CreateOperationSource()
        {
            return new OperationSource();
        }

        public override void LoadFromXml(XmlNode xmlParentNode)
        {
            Boolean sDefined = false;

            // The first Source child with text is parsed and the scan stops; an empty Source
            // element is passed over and a later one may still be used.
            for (XmlNode n = xmlParentNode.FirstChild; n != null; n = n.NextSibling)
            {
                if (n.Name.ToUpper() == "Source".ToUpper())
                {
                    if (n.HasChildNodes && n.FirstChild.Value != null)
                    {
                        _source.ParseFromString(n.FirstChild.Value);
                        sDefined = true;
                        break;
                    }
                }
            }

            if (sDefined == false)
            {
                throw new XmlException("Origen del ResultSet no definit");
            }

            _data.Clear();

            // DataCollection walks siblings from the node given, so passing FirstChild covers
            // every child; the Source element itself is skipped there because its name is not
            // Data.
            _data.LoadFromXml(xmlParentNode.FirstChild);

            // Data elements without text still load with an empty value, so this fails only when
            // no Data element exists at all.
            if (_data.Count == 0)
            {
                throw new XmlException("ResultSet sense dades");
            }
        }

        public override string GetXml()
        {
            string retXml = "<{0}>\r\n" +
                            "<{1}>{2}</{1}>\r\n" +
                            "{3}" +
                            "</{0}>\r\n";

            return String.Format(retXml, 
                            "ResultSet",                            
                            "Source",
                            _source.ToString(),
                            _data.GetXml());
        }
    }
}
