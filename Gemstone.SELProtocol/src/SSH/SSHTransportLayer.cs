using Gemstone.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Gemstone.SELProtocol.SSH;

/// <summary>
/// Represents an SSH transport layer.
/// </summary>
public sealed class SSHTransportLayer
    : ITransportLayer
{
    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="SSHTransportLayer"/>.
    /// </summary>
    /// <param name="sshClient">The connected SSH client, which the transport owns from then on.</param>
    /// <remarks>
    /// The shell stream asks for no terminal, so bytes pass both ways as they are.
    /// </remarks>
    public SSHTransportLayer(SshClient sshClient)
    {
        SshClient = sshClient;
        ShellStream = sshClient.CreateShellStreamNoTerminal();
    }

    #endregion

    #region [ Properties ]

    /// <inheritdoc />
    public bool IsDataAvailable => ShellStream.DataAvailable;

    /// <inheritdoc />
    public TraceHandler TraceHandler { get; set; } = _ => { };

    private SshClient SshClient { get; }

    private ShellStream ShellStream { get; }

    private bool IsDisposed { get; set; }

    #endregion

    #region [ Methods ]

    /// <inheritdoc />
    public int Read(Span<byte> buffer, TimeSpan timeout)
    {
        ThrowIfDisposed();

        if (!SshClient.IsConnected)
            return ITransportLayer.EndOfStream;

        // Waits only when nothing is buffered, so data already present is read without delay.
        if (!ShellStream.DataAvailable)
        {
            // We wait for either new data or timeout.
            // If new data caused DataAvailable to be set, we don't need to do anything
            // When timeout expires, we check again, if data is still not available
            // it means we timed out along the way to waiting for more data availability
            WhenReady(timeout).GetAwaiter().GetResult();

            // A wake-up without data still counts as a timeout, since DataAvailable is checked
            // again here.
            if (!ShellStream.DataAvailable)
                return ITransportLayer.Timeout;
        }

        int count = ShellStream.Read(buffer);

        // With data reported available, a zero-byte read is taken as the stream having closed.
        if (count is 0)
            return ITransportLayer.EndOfStream;

        TraceHandler(buffer[..count]);

        return count;
    }

    /// <inheritdoc />
    public void Write(ReadOnlySpan<byte> buffer)
    {
        ThrowIfDisposed();

        ShellStream.Write(buffer);
        // Flushing pushes each write to the server at once instead of leaving it buffered in the
        // shell stream.
        ShellStream.Flush();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (IsDisposed)
            return;

        try
        {
            ShellStream.Dispose();
            // The stream is disposed before the client it runs on.
            SshClient.Dispose();
        }
        finally
        {
            IsDisposed = true;
        }
    }

    private async Task WhenReady(TimeSpan timeout)
    {
        TaskCompletionSource<object> taskCompletionSource = TaskCompletionSourceFactory.CreateNew<object>();

        void listener(object? sender, ShellDataEventArgs args) =>
            taskCompletionSource.TrySetResult(null!);

        ShellStream.DataReceived += listener;

        try
        {
            // Check again after hooking listener to avoid race conditions.
            if (ShellStream.DataAvailable)
                return;

            // The delay task is not cancelled when data arrives first; it just expires unobserved.
            await Task.WhenAny(taskCompletionSource.Task, Task.Delay(timeout));
        }
        finally
        {
            // The handler is always detached, so repeated reads do not pile up listeners.
            ShellStream.DataReceived -= listener;
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    #endregion
}
