// SQL Server stand-in: listens on 127.0.0.1 and serves each client connection as one TDS session.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SqlServer
{
    /// <summary>
    /// Accepts TDS clients. Each database name is one SQLite file in the folder.
    /// </summary>
    public class TdsServer
    {
        private readonly TcpListener _listener;
        private readonly string _folder;

        private TdsServer(int port, string folder)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _folder = folder;
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Starts listening in the background. Port 0 takes a free port.
        /// </summary>
        public static TdsServer Start(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            var server = new TdsServer(port, folder);
            server._listener.Start();
            Task.Run(server.AcceptClients);
            return server;
        }

        private async Task AcceptClients()
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => new TdsSession(client, _folder).Serve());
            }
        }
    }
}
