using Gemstone.Communication;
using Gemstone.Tests;

namespace Gemstone.IONProtocol.Tests;

/// <summary>
/// <see cref="IONMasterStation"/> over a serial line: a socat pty pair with the stand-in ION device on its other end.
/// </summary>
public class SerialTests
{
    [Fact]
    public async Task ReadsARegisterAndANameOverASerialLine()
    {
        using SerialPeer serial = new(device: "IONDevice");

        using IONMasterStation station = await IONDeviceProcess.ConnectAsync(new IONMasterStation
        {
            Protocol = TransportProtocol.Serial,
            ConnectionString = $"port={serial.PortName}; baudRate=9600; dataBits=8; parity=None; stopBits=One; password=1234",
            ResponseFrameTimeout = 5000
        });

        Assert.Equal(120.5f, (await station.ReadNumericRegisterAsync(0x4000))!.Value.Value);
        Assert.Equal("Vln a", (await station.ReadNameAsync(0x4000))!.Value);
    }

    [Fact]
    public async Task AWrongPortNameEndsInTheClientsConnectionException()
    {
        using IONMasterStation station = new() { Protocol = TransportProtocol.Serial, ConnectionString = "port=/dev/ttyMISSING0" };
        // Continuations run asynchronously, so the assertions don't run on the thread that raises
        // the event.
        TaskCompletionSource<Exception> failed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        station.ProcessException += (_, e) => failed.TrySetResult(e.Argument);

        station.Connect();
        Exception ex = await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The message names the serial URI built from the port name, and the port's own error is
        // kept as the inner exception.
        Assert.StartsWith("Failed while attempting connection to \"serial:///dev/ttyMISSING0\"", ex.Message);
        Assert.IsType<UnauthorizedAccessException>(ex.InnerException);
    }
}
