// Stand-in for the maker's communication library (Gemstone.Communication.SerialClient), which no
// registry serves: a raw byte pipe over a serial port opened from the connection string's port,
// baudRate, dataBits, parity and stopBits.

using System.IO.Ports;

namespace Gemstone.Communication;

/// <summary>
/// A serial port client.
/// </summary>
public class SerialClient(string connectionString) : ClientBase(connectionString)
{
    private SerialPort? m_serialPort;

    public override string ServerUri => $"serial://{Settings["port"]}";

    protected override Task OpenAsync(CancellationToken cancellationToken)
    {
        SerialPort serialPort = new(
            Settings["port"],
            int.Parse(Settings.GetValueOrDefault("baudRate", "9600")),
            Enum.Parse<Parity>(Settings.GetValueOrDefault("parity", nameof(Parity.None)), true),
            int.Parse(Settings.GetValueOrDefault("dataBits", "8")),
            Enum.Parse<StopBits>(Settings.GetValueOrDefault("stopBits", nameof(StopBits.One)), true))
        {
            ReadBufferSize = ReceiveBufferSize,
            WriteBufferSize = SendBufferSize
        };

        try
        {
            serialPort.Open();
        }
        catch
        {
            serialPort.Dispose();
            throw;
        }

        m_serialPort = serialPort;
        return Task.CompletedTask;
    }

    protected override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
        m_serialPort!.BaseStream.ReadAsync(buffer, cancellationToken);

    protected override ValueTask WriteAsync(ReadOnlyMemory<byte> data) =>
        (m_serialPort ?? throw new InvalidOperationException("Not connected")).BaseStream.WriteAsync(data);

    protected override void CloseTransport() =>
        Interlocked.Exchange(ref m_serialPort, null)?.Dispose();
}
