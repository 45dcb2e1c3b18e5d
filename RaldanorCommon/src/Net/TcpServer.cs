using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Raldanor.Common.Net
{
    /// <summary>
    /// Accepts clients on all local interfaces and gives each one its own thread. The handler takes
    /// over the TcpClient, because this class never closes it.
    /// </summary>
    public class TcpServer
    {
        private int _port;
        private Thread _serverThread;
        private bool _stopServer;
        private TcpListener _listener;
        private LogBase _log;
        private IClientHandler _clientHandler;

        // Constructors
        public TcpServer(int port, IClientHandler clientHandler)
        {
            PrivateConstructor(port, clientHandler);
        }

        public TcpServer(int port, IClientHandler clientHandler, LogBase log)
        {
            PrivateConstructor(port, clientHandler);
            _log = log;
        }

        private void PrivateConstructor(int port, IClientHandler clientHandler)
        {
            _port = port;
            _clientHandler = clientHandler;
            // TcpListener binds to IPAddress.Any, so every local interface is covered. Nothing
            // listens until Start is called.
            IPEndPoint ipEP = new IPEndPoint(IPAddress.Any, port);
            _listener = new TcpListener(ipEP);
        }

        //-------------------------------------------------------------------------------------------------
        public void Start()
        {
            _stopServer = false;
            _listener.Start();
            _serverThread = new Thread(new ThreadStart(ServerThreadStart));
            _serverThread.Start();
        }

        //-------------------------------------------------------------------------------------------------
        public void Stop()
        {
            // AcceptTcpClient blocks, so the loop would only see the flag after another client
            // connected. The abort lands only once that wait ends; stopping the listener ends it
            // with an exception, which the accept thread takes as the end of the loop once the
            // flag is set, and releases the port.
            _serverThread.Abort();
            _stopServer = true;
            _listener.Stop();
        }

        //-------------------------------------------------------------------------------------------------
        private void ServerThreadStart()
        {
            while (!_stopServer)
            {
                TcpClient client;
                try
                {
                    // Blocks until a client has connected to the server
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop closes the listener, which makes a pending or later accept throw.
                    if (_stopServer)
                    {
                        break;
                    }
                    throw;
                }

                try
                {
                    if (client.Connected)
                    {
                        // Create a thread to handle communication with connected client
                        Thread clientThread = new Thread(new ParameterizedThreadStart(ClientThreadStart));
                        // Each client gets a thread with no upper limit, so HandleClient can run
                        // on several threads at once and must tolerate concurrent calls.
                        clientThread.Start(client);
                    }
                }
                catch (Exception e)
                {
                    // The log is optional. Without one, a failure to start a client thread is
                    // dropped silently and accepting continues.
                    if (_log != null)
                    {
                        _log.LogLine("Error: " + e.Message + "; StackTrace:" + e.StackTrace);
                    }
                }
            }
        }

        //-------------------------------------------------------------------------------------------------
        private void ClientThreadStart(object objClient)
        {
            TcpClient client = (TcpClient)objClient;
            _clientHandler.HandleClient(client);
        }
    }
}
