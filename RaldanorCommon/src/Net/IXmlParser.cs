using System.Xml;

namespace Raldanor.Common.Net
{
    /// <summary>
    /// An object that reads itself from the root node of an XML message.
    /// </summary>
    public interface IXmlParser
    {
        void LoadFromXml(XmlNode xmlRootNode);
    }
}
