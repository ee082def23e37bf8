namespace Gemstone.SELProtocol;

/// <summary>
/// Defines a transport layer used to exchange bytes with a SEL device.
/// </summary>
public interface ITransportLayer : IDisposable
{
    /// <summary>
    /// Value that indicates the end of the stream was reached.
    /// </summary>
    public const int EndOfStream = -2;

    /// <summary>
    /// Value that indicates the operation timed out.
    /// </summary>
    public const int Timeout = -1;

    /// <summary>
    /// Gets a value indicating whether data is available to be read.
    /// </summary>
    bool IsDataAvailable { get; }

    /// <summary>
    /// Gets or sets the trace handler.
    /// </summary>
    TraceHandler TraceHandler { get; set; }

    /// <summary>
    /// Reads bytes into the specified buffer.
    /// </summary>
    /// <param name="buffer">The buffer to read into.</param>
    /// <param name="timeout">The time to wait for data.</param>
    int Read(Span<byte> buffer, TimeSpan timeout);

    /// <summary>
    /// Writes the specified bytes.
    /// </summary>
    /// <param name="buffer">The bytes to write.</param>
    void Write(ReadOnlySpan<byte> buffer);
}
