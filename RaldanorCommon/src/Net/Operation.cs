/*
 * Represents one operation: a Type, a Source and a DataCollection of parameters, serialized as an
 * Operation element. The constructor obtains Type and Source from virtual factory methods, so
 * subclasses can supply derived types before LoadFromXml calls ParseFromString on them.
 * LoadFromXml requires both Type and Source children and collects Data children. GetXml writes
 * them back in the order Type, Source, Data.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;

namespace Raldanor.Common.Net
{
    public class Operation: ConnectionMessage
    {
        private OperationType _type;
        public virtual OperationType Type 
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

        private OperationSource _source;
        public virtual OperationSource Source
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

        private DataCollection _data = new DataCollection();

        public DataCollection Data
        {
            get
            {
                return _data;
            }
        }

        public Operation()
        {
            // These virtual calls run before any derived constructor body, so an override must not
            // rely on state set there.
            this._type = CreateOperationType();
            this._source = CreateOperationSource();
        }

        protected virtual OperationType CreateOperationType()
        {
            return new OperationType();
        }

        protected virtual OperationSource CreateOperationSource()
        {
            return new OperationSource();
        }

        public override void LoadFromXml(XmlNode xmlParentNode)
        {
            if (xmlParentNode.HasChildNodes == false)
            {
                throw new XmlException("Node operació buit");
            }

            Boolean tpDefined = false;
            Boolean srcDefined = false;

            for (XmlNode n = xmlParentNode.FirstChild; n != null; n = n.NextSibling)
            {
                // A child counts only when its first child has a non-null Value, so an empty Type,
                // Source or Data element is skipped; an empty Data element is therefore not added
                // at all.
                if (n.HasChildNodes && n.FirstChild.Value != null)
                {
                    // Element names are compared case-insensitively; repeated Type or Source
                    // elements are each parsed in turn.
                    if (n.Name.ToUpper() == "Type".ToUpper())
                    {
                        _type.ParseFromString(n.FirstChild.Value);
                        tpDefined = true;
                    }
                    else if (n.Name.ToUpper() == "Source".ToUpper())
                    {
                        _source.ParseFromString(n.FirstChild.Value);
                        srcDefined = true;
                    }
                    else if (n.Name.ToUpper() == "Data".ToUpper())
                    {
                        Data d = new Data();

                        d.LoadFromXml(n);

                        // Data items are appended to the existing collection, which is not
                        // cleared, so loading twice keeps the earlier items.
                        _data.Add(d);
                    }
                }
            }

            // Both checks run after the loop, so the order of children inside the element does not
            // matter.
            if (tpDefined == false)
            {
                throw new XmlException("Tipus d'operació no definit");
            }

            if (srcDefined == false)
            {
                throw new XmlException("Origen d'operació no definit");
            }
        }

        public override string GetXml()
        {
            // Type and Source are written from ToString without ParseXmlValue; only Data names and
            // values pass through it, inside Data.GetXml.
            string retXml = "<{0}>\r\n" +
                            "<{1}>{3}</{1}>\r\n" +
                            "<{2}>{4}</{2}>\r\n" +
                             "{5}" +
                              "</{0}>\r\n";

            return String.Format(retXml, 
                                            "Operation",                                            
                                            "Type",
                                            "Source",
                                            _type.ToString(),
                                            _source.ToString(),                                            
                                            _data.GetXml());
        }
    }
}
