/*
 * Operation that also carries a Result, written as a Result element after the Data elements inside
 * the same Operation element. Loading first runs the base Operation parse, which requires Type and
 * Source, and then looks for a Result child, which is also required.
 */
using System;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.Serialization;

namespace Raldanor.Common.Net
{
    public class OperationResponse : Operation
    {
        private Result _result;
        public Result Result
        {
            get
            {
                return _result;
            }

            set
            {
                _result = value;
            }
        }

        public OperationResponse()
        {
            // Runs after the base constructor has already created Type and Source through their
            // factories.
            this._result = CreateResult();
        }

        protected virtual Result CreateResult()
        {
            return new Result();
        }

        public override void LoadFromXml(XmlNode xmlParentNode)
        {
            base.LoadFromXml(xmlParentNode);

            Boolean rDefined = false;

            // Every child named Result is loaded into the same Result object, so with duplicates
            // the last one's type and result sets remain.
            for (XmlNode n = xmlParentNode.FirstChild; n != null; n = n.NextSibling)
            {
                if (n.Name.ToUpper() == "Result".ToUpper())
                {
                    _result.LoadFromXml(n);
                    rDefined = true;
                }
            }

            if (rDefined == false)
            {
                throw new XmlException("Resultat de l'operació no definit");
            }
        }

        public override string GetXml()
        {
            // Same layout as Operation.GetXml with the Result XML as an extra slot; Type and
            // Source are read through the virtual properties, so overrides of those properties are
            // honoured.
            string retXml = "<{0}>\r\n" +
                            "<{1}>{3}</{1}>\r\n" +
                            "<{2}>{4}</{2}>\r\n" +
                             "{5}" +
                             "{6}" +
                              "</{0}>\r\n";

            return String.Format(retXml, 
                                            "Operation",                                            
                                            "Type",
                                            "Source",
                                            Type.ToString(),
                                            Source.ToString(),                                            
                                            this.Data.GetXml(),
                                            _result.GetXml());
        }
    }
}
