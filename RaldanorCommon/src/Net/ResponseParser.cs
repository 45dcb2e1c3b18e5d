/*
 * Picks the response class from the XML root element name and lets it parse the rest. A root named
 * Response becomes a ServerResponseNormal and one named Error a ServerResponseError, both built
 * through overridable factories; any other root raises XmlException.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Raldanor.Common.Net
{
    public class ResponseParser: IXmlParser
    {
        private ServerResponse _serverResponse;
        public ServerResponse ServerResponse
        {
            get
            {
                return _serverResponse;
            }
        }

        protected virtual ServerResponseNormal CreateServerResponseNormal()
        {
            return new ServerResponseNormal();
        }

        protected virtual ServerResponseError CreateServerResponseError()
        {
            return new ServerResponseError();
        }

        public ServerResponse ParseResponseFromTextReader(TextReader textReader)
        {
            // The parser passes itself as the IXmlParser and then returns ServerResponse; that
            // property is assigned only in LoadFromXml and stays null until then.
            ConnectionMessage.LoadFromXMLTextReader(textReader, this);

            return this.ServerResponse;
        }

        public virtual ServerResponse ParseResponseFromStream(Stream stream)
        {
            ConnectionMessage.LoadFromXMLStream(stream, this);

            return this.ServerResponse;
        }

        public void LoadFromXml(XmlNode xmlRootNode)
        {
            // Root names are compared case-insensitively, so a lowercase response root is accepted
            // too.
            if (xmlRootNode.Name.ToUpper() == "Response".ToUpper())
            {
                _serverResponse = this.CreateServerResponseNormal();
            }
            else if (xmlRootNode.Name.ToUpper() == "Error".ToUpper())
            {
                _serverResponse = this.CreateServerResponseError();
            }
            else
            {
                throw new XmlException("Node arrel no vàlid");
            }

            _serverResponse.LoadFromXml(xmlRootNode);
        }
    }
}
