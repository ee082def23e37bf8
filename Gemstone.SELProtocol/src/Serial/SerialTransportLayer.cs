/*
 * Adapts a SerialPort to the transport interface. When a dialer is given, the constructor dials at
 * once, and Dispose hangs up before closing the port. Read and Write copy through arrays rented
 * from the shared pool, because the SerialPort calls used here take arrays. Only the first
 * buffer.Length bytes of a rented array are used, since the pool may return a longer one. A read
 * that times out returns the Timeout value instead of throwing.
 */
using System.Buffers;
using System.IO.Ports;

namespace Gemstone.SELProtocol.Serial;

/// <summary>
/// Represents a serial transprot layer.
/// </summary>
public sealed class SerialTransportLayer
    : ITransportLayer
{
    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="SerialTransportLayer"/>.
    /// </summary>
    /// <param name="serialPort">The serial port.</param>
    /// <param name="dialer">The dialer.</param>
    public SerialTransportLayer(SerialPort serialPort, ATHayesDialer? dialer = null)
    {
        SerialPort = serialPort;
        Dialer = dialer;

        ExecuteDialUpSequence();
    }

    #endregion

    #region [ Properties ]

    /// <inheritdoc />
    public bool IsDataAvailable => SerialPort.BytesToRead > 0;

    /// <inheritdoc />
    public TraceHandler TraceHandler { get; set; } = _ => { };

    private SerialPort SerialPort { get; }

    private ATHayesDialer? Dialer { get; }

    private bool IsDisposed { get; set; }

    #endregion

    #region [ Methods ]

    /// <inheritdoc />
    public int Read(Span<byte> buffer, TimeSpan timeout)
    {
        ThrowIfDisposed();

        if (!SerialPort.IsOpen)
            return ITransportLayer.EndOfStream;

        // The timeout is cut to whole milliseconds, so 1.9 ms becomes 1. If no byte arrives in
        // that time, SerialPort.Read throws TimeoutException, which the catch below turns into
        // Timeout.
        SerialPort.ReadTimeout = (int)timeout.TotalMilliseconds;

        byte[] bufferArray = default!;

        try
        {
            bufferArray = ArrayPool<byte>.Shared.Rent(buffer.Length);

            int bytesRead = SerialPort.Read(bufferArray, 0, buffer.Length);

            bufferArray.AsSpan(..bytesRead).CopyTo(buffer);

            TraceHandler(buffer[..bytesRead]);

            return bytesRead;
        }
        catch (TimeoutException)
        {
            return ITransportLayer.Timeout;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(bufferArray);
        }
    }

    /// <inheritdoc />
    public void Write(ReadOnlySpan<byte> buffer)
    {
        ThrowIfDisposed();

        byte[] bufferArray = default!;

        try
        {
            bufferArray = ArrayPool<byte>.Shared.Rent(buffer.Length);

            buffer.CopyTo(bufferArray);

            SerialPort.Write(bufferArray, 0, buffer.Length);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(bufferArray);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (IsDisposed)
            return;

        try
        {
            // Hang-up comes first because the dialer works on the port while it is still open. The
            // finally marks the object disposed even if either step throws, so a second Dispose
            // does nothing.
            HangUp();
            SerialPort.Dispose();
        }
        finally
        {
            IsDisposed = true;
        }
    }

    private void ExecuteDialUpSequence()
    {
        Dialer?.Dial(SerialPort);
    }

    private void HangUp()
    {
        Dialer?.HangUp(SerialPort);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    #endregion
}
