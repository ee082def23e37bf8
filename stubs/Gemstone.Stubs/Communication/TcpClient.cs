// Stand-in for the maker's communication library (Gemstone.Communication.TcpClient), which no
// registry serves: a raw byte pipe over a TCP socket to the connection string's server=host:port.

using System.Net.Sockets;

namespace Gemstone.Communication
{
    /// <summary>
    /// A TCP client.
    /// </summary>
    public class TcpClient : ClientBase
    {
        private Socket? m_socket;

        public TcpClient(string connectionString) : base(connectionString)
        {
            string server = Settings["server"];
            int separator = server.LastIndexOf(':');
            Host = server[..separator];
            Port = int.Parse(server[(separator + 1)..]);
        }

        /// <summary>Gets or sets whether payloads carry markers; this client sends them as they are.</summary>
        public bool PayloadAware { get; set; }

        /// <summary>Gets or sets whether small sends go out at once.</summary>
        public bool NoDelay { get; set; }

        public override string ServerUri => $"tcp://{Host}:{Port}";

        private string Host { get; }

        private int Port { get; }

        protected override async Task OpenAsync(CancellationToken cancellationToken)
        {
            Socket socket = new(SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = NoDelay,
                ReceiveBufferSize = ReceiveBufferSize,
                SendBufferSize = SendBufferSize
            };

            try
            {
                await socket.ConnectAsync(Host, Port, cancellationToken);
            }
            catch
            {
                socket.Dispose();
                throw;
            }

            m_socket = socket;
        }

        protected override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
            m_socket!.ReceiveAsync(buffer, SocketFlags.None, cancellationToken);

        protected override async ValueTask WriteAsync(ReadOnlyMemory<byte> data)
        {
            Socket socket = m_socket ?? throw new InvalidOperationException("Not connected");

            while (!data.IsEmpty)
                data = data[await socket.SendAsync(data, SocketFlags.None)..];
        }

        protected override void CloseTransport() =>
            Interlocked.Exchange(ref m_socket, null)?.Dispose();
    }
}

namespace Gemstone.Communication.StateMachines
{
    /// <summary>
    /// Empty placeholder type that holds namespace documentation only: the parts import the
    /// namespace and use nothing from it.
    /// </summary>
    class NamespaceDoc
    {
    }
}
