using System.Net.Sockets;

namespace Raldanor.Common.Net
{
    /// <summary>
    /// Serves one client accepted by TcpServer, on that client's own thread.
    /// </summary>
    public interface IClientHandler
    {
        void HandleClient(TcpClient client);
    }
}
