/*
 * Successful reply holding an OperationResponseCollection from the factory. It is read from the
 * first Operations child of the root and written inside a Response document with an XML
 * declaration.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Raldanor.Common.Net
{
    public class ServerResponseNormal: ServerResponse
    {
        private OperationResponseCollection _operations;
        public OperationResponseCollection Operations
        {
            get
            {
                return _operations;
            }
        }

        public ServerResponseNormal()
        {
            _operations = CreateOperations();
        }

        protected virtual OperationResponseCollection CreateOperations()
        {
            return new OperationResponseCollection();
        }

        public override void LoadFromXml(XmlNode xmlRootNode)
        {
            for (XmlNode n = xmlRootNode.FirstChild; n != null; n = n.NextSibling)
            {
                // Only the first Operations element is loaded; without one, the collection from
                // the constructor is left untouched and no error is raised.
                if (n.Name.ToUpper() == "Operations".ToUpper())
                {
                    _operations.LoadFromXml(n);
                    break;
                }
            }
        }

        public override string GetXml()
        {
            string retXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                            "<{0}>\r\n" +
                            "{1}" +
                            "</{0}>\r\n";
    
             // The operations' XML is inserted exactly as OperationResponseCollection.GetXml
             // returns it.
             return String.Format(retXml, "Response", _operations.GetXml());
        }
    }
}
