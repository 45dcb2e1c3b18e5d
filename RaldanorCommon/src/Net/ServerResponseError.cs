/*
 * Error reply from the server, carrying one message, mapped to an Error root with a Message child.
 * LoadFromXml finds Error elements, and ParseXmlError takes the first Message child of each.
 * GetXml writes a full document with an XML declaration.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Raldanor.Common.Net
{
    public class ServerResponseError: ServerResponse
    {
        private string _message = string.Empty;
        public string Message
        {
            get
            {
                return _message;
            }
        }

        public ServerResponseError()
        {
        }

        public ServerResponseError(string message)
        {
            this._message = message;
        }

        private void ParseXmlError(XmlNode xmlParentNode)
        {
            // An Error element with no children is rejected before the search.
            if (xmlParentNode.HasChildNodes == false)
            {
                throw new XmlException("Node d'error buit");
            }

            for (XmlNode n = xmlParentNode.FirstChild; n != null; n = n.NextSibling)
            {
                if (n.Name.ToUpper() == "Message".ToUpper())
                {
                    // An empty Message element is accepted and gives an empty message.
                    if (n.HasChildNodes && n.FirstChild.Value != null)
                    {
                        _message = n.FirstChild.Value;
                    }
                    else
                    {
                        _message = string.Empty;
                    }

                    return;
                }
            }

            // Reached only when no child is named Message.
            throw new XmlException("Missatge d'error no definit");            
        }

        public override void LoadFromXml(XmlNode xmlRootNode)
        {
            // Starts at the given node itself and follows its siblings, so the root passed by
            // ResponseParser is checked by name too; with several Error siblings the last one's
            // message remains.
            for (XmlNode n = xmlRootNode; n != null; n = n.NextSibling)
            {
                if (n.Name.ToUpper() == "Error".ToUpper())
                {
                    this.ParseXmlError(n);
                }
            }
        }

        public override string GetXml()
        {
            string retXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                            "<{0}>\r\n" +
                            " <{1}>{2}</{1}>\r\n" +
                            "</{0}>\r\n";

            return String.Format(retXml, 
                                            "Error", 
                                            "Message", 
                                            ConnectionMessage.ParseXmlValue(this._message));                                            
        }
    }
}
