/*
 * Abstract base for the two response kinds ResponseParser creates: normal and error.
 */
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Raldanor.Common.Net
{
    public abstract class ServerResponse: ConnectionMessage
    {
        protected ServerResponse()
        {
        }
    }
}
