// Stand-in for the maker's communication library (Gemstone.Communication), which no registry
// serves: a client that is a raw byte pipe, with the events the ION master station subscribes to.

using Gemstone.EventHandlerExtensions;
using Gemstone.StringExtensions;

namespace Gemstone.Communication
{
    /// <summary>Transport protocols a client can use.</summary>
    public enum TransportProtocol
    {
        TCP,
        Serial
    }

    /// <summary>States of a client's connection.</summary>
    public enum ClientState
    {
        Disconnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// A client connection that sends and receives raw bytes.
    /// </summary>
    public interface IClient
    {
        event EventHandler? ConnectionAttempt;
        event EventHandler? ConnectionEstablished;
        event EventHandler<EventArgs<Exception>>? ConnectionException;
        event EventHandler? ConnectionTerminated;

        /// <summary>Raised with the receive buffer and the number of bytes received into it from index 0.</summary>
        event EventHandler<EventArgs<byte[], int>>? ReceiveDataComplete;
        event EventHandler<EventArgs<Exception>>? ReceiveDataException;
        event EventHandler<EventArgs<Exception>>? SendDataException;

        string ServerUri { get; }
        ClientState CurrentState { get; }

        /// <summary>Gets or sets how many times connecting is tried; -1 is for ever.</summary>
        int MaxConnectionAttempts { get; set; }
        int ReceiveBufferSize { get; set; }
        int SendBufferSize { get; set; }

        Task ConnectAsync();
        void Disconnect();
        Task SendAsync(byte[] data, int offset, int length);
    }

    /// <summary>
    /// Connects while attempts remain, then reads until the connection ends; the transport comes from the subclass.
    /// </summary>
    public abstract class ClientBase : IClient, IDisposable
    {
        private static readonly TimeSpan s_retryDelay = TimeSpan.FromMilliseconds(500);

        private CancellationTokenSource? m_cancellation;

        public event EventHandler? ConnectionAttempt;
        public event EventHandler? ConnectionEstablished;
        public event EventHandler<EventArgs<Exception>>? ConnectionException;
        public event EventHandler? ConnectionTerminated;
        public event EventHandler<EventArgs<byte[], int>>? ReceiveDataComplete;
        public event EventHandler<EventArgs<Exception>>? ReceiveDataException;
        public event EventHandler<EventArgs<Exception>>? SendDataException;

        protected ClientBase(string connectionString) =>
            Settings = connectionString.ParseKeyValuePairs();

        public abstract string ServerUri { get; }

        public ClientState CurrentState { get; private set; }

        public int MaxConnectionAttempts { get; set; } = -1;

        public int ReceiveBufferSize { get; set; } = 32768;

        public int SendBufferSize { get; set; } = 32768;

        protected Dictionary<string, string> Settings { get; }

        /// <summary>
        /// Creates the client for the connection string's <c>protocol</c>.
        /// </summary>
        public static IClient Create(string connectionString)
        {
            Dictionary<string, string> settings = connectionString.ParseKeyValuePairs();

            // Only TCP and Serial clients can be made here, unlike the library, which can also
            // make UDP and file clients.
            return Enum.Parse<TransportProtocol>(settings.GetValueOrDefault("protocol", nameof(TransportProtocol.TCP)), true) switch
            {
                TransportProtocol.TCP => new TcpClient(connectionString),
                TransportProtocol.Serial => new SerialClient(connectionString),
                var protocol => throw new NotSupportedException($"{protocol} client is not available")
            };
        }

        public Task ConnectAsync()
        {
            m_cancellation?.Cancel();
            CancellationTokenSource cancellation = m_cancellation = new CancellationTokenSource();
            CurrentState = ClientState.Connecting;
            return Task.Run(() => RunAsync(cancellation.Token));
        }

        public void Disconnect()
        {
            m_cancellation?.Cancel();
            Close();
        }

        public async Task SendAsync(byte[] data, int offset, int length)
        {
            try
            {
                await WriteAsync(data.AsMemory(offset, length));
            }
            catch (Exception ex)
            {
                SendDataException.SafeInvoke(this, new EventArgs<Exception>(ex));
            }
        }

        public void Dispose()
        {
            Disconnect();
            GC.SuppressFinalize(this);
        }

        /// <summary>Opens the transport.</summary>
        protected abstract Task OpenAsync(CancellationToken cancellationToken);

        /// <summary>Reads into the buffer; 0 means the peer closed.</summary>
        protected abstract ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken);

        protected abstract ValueTask WriteAsync(ReadOnlyMemory<byte> data);

        /// <summary>Closes the transport.</summary>
        protected abstract void CloseTransport();

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            for (int attempt = 1; !cancellationToken.IsCancellationRequested; attempt++)
            {
                ConnectionAttempt.SafeInvoke(this, EventArgs.Empty);

                try
                {
                    await OpenAsync(cancellationToken);
                    break;
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    ConnectionException.SafeInvoke(this, new EventArgs<Exception>(ex));

                    if (MaxConnectionAttempts != -1 && attempt >= MaxConnectionAttempts)
                    {
                        CurrentState = ClientState.Disconnected;
                        return;
                    }

                    await Task.Delay(s_retryDelay, CancellationToken.None);
                }
                catch
                {
                    return;
                }
            }

            if (cancellationToken.IsCancellationRequested)
                return;

            CurrentState = ClientState.Connected;
            ConnectionEstablished.SafeInvoke(this, EventArgs.Empty);

            byte[] buffer = new byte[ReceiveBufferSize];

            try
            {
                int count;

                while ((count = await ReadAsync(buffer, cancellationToken)) > 0)
                    ReceiveDataComplete.SafeInvoke(this, new EventArgs<byte[], int>(buffer, count));
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                ReceiveDataException.SafeInvoke(this, new EventArgs<Exception>(ex));
            }
            catch
            {
                // Disconnect closed the transport while reading.
            }

            if (!cancellationToken.IsCancellationRequested)
                Close();
        }

        private void Close()
        {
            bool wasConnected = CurrentState == ClientState.Connected;
            CurrentState = ClientState.Disconnected;
            CloseTransport();

            if (wasConnected)
                ConnectionTerminated.SafeInvoke(this, EventArgs.Empty);
        }
    }
}
