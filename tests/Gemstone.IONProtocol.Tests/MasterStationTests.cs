/*
 * Runs each public read, write and lookup of the master station against one device process, which
 * xUnit shares across the class through the fixture. Each test opens its own connection. Certain
 * handles make the device misbehave on purpose: 0x4FFE answers in two chunks, 0x4FFF first sends a
 * corrupt reply, and an unknown handle returns an exception. The last test checks that Disconnect
 * cancels both queued requests and a station's repeated connection attempts.
 */
using System.Net;
using System.Net.Sockets;
using Gemstone.IONProtocol.IONClasses;
using Gemstone.IONProtocol.IONStructureTypes;

namespace Gemstone.IONProtocol.Tests;

/// <summary>
/// Each job of <see cref="IONMasterStation"/> against the stand-in ION device on 127.0.0.1.
/// </summary>
public class MasterStationTests(IONDeviceProcess device) : IClassFixture<IONDeviceProcess>
{
    [Fact]
    public async Task ConnectsWithANumericPassword()
    {
        using IONMasterStation station = await device.ConnectAsync("password=1234");

        Assert.True(station.IsConnected);
        // The float is compared exactly, so the device must return this value bit for bit.
        Assert.Equal(60.01f, (await station.ReadNumericRegisterAsync(0x4001))!.Value.Value);
    }

    [Fact]
    public async Task ConnectsWithAnAlphanumericPasswordAndUser()
    {
        using IONMasterStation station = await device.ConnectAsync("password=ION1; user=USER05");

        Assert.Equal("Freq", (await station.ReadNameAsync(0x4001))!.Value);
    }

    [Fact]
    public void AnAlphanumericPasswordOverSixCharactersIsRefusedByConnect()
    {
        using IONMasterStation station = new() { ConnectionString = $"server=127.0.0.1:{device.Port}; password=SEVEN77" };

        // Connect throws at once for the seven-character alphanumeric password, instead of
        // reporting it through ProcessException.
        ArgumentException ex = Assert.Throws<ArgumentException>(station.Connect);

        Assert.Equal("Alphanumeric ION device password must be 6 characters or less.", ex.Message);
    }

    [Fact]
    public async Task ReadsNumericAndBooleanRegisters()
    {
        using IONMasterStation station = await device.ConnectAsync();

        Assert.Equal(120.5f, (await station.ReadNumericRegisterAsync(0x4000))!.Value.Value);
        Assert.True((await station.ReadBooleanRegisterAsync(0x5000))!.Value.Value);
        Assert.False((await station.ReadBooleanRegisterAsync(0x5001))!.Value.Value);

        // A reply that reaches the station in two chunks, the second without sync bytes, is joined.
        Assert.Equal(8f, (await station.ReadNumericRegisterAsync(0x4FFE))!.Value.Value);
    }

    [Fact]
    public async Task ReadsThreeRegistersAtOnce()
    {
        using IONMasterStation station = await device.ConnectAsync();

        // Values come back in request order, each typed by its register: float, bool, float.
        IONList values = (await station.ReadRegistersAsync([0x4000, 0x5000, 0x4002]))!;

        Assert.Equal(3, values.Length);
        Assert.Equal(120.5f, ((IONFloat)values[0]).Value);
        Assert.True(((IONBool)values[1]).Value);
        Assert.Equal(42f, ((IONFloat)values[2]).Value);
    }

    [Fact]
    public async Task ReadsANameAndALabel()
    {
        using IONMasterStation station = await device.ConnectAsync();

        Assert.Equal("Breaker", (await station.ReadNameAsync(0x5000))!.Value);
        Assert.Equal("Breaker closed", (await station.ReadLabelAsync(0x5000))!.Value);
    }

    [Fact]
    public async Task WritesALabelAndReadsItBack()
    {
        using IONMasterStation station = await device.ConnectAsync();

        // The write reports success as a boolean, and reading the label back shows the device kept
        // it.
        Assert.True((await station.WriteLabelAsync(0x4002, new IONString("Spare input")))!.Value.Value);
        Assert.Equal("Spare input", (await station.ReadLabelAsync(0x4002))!.Value);
    }

    [Fact]
    public async Task ReadsAParent()
    {
        using IONMasterStation station = await device.ConnectAsync();

        // WaitAsync bounds each read to ten seconds, and a handle with no parent reads as 0.
        Assert.Equal(0x2000, await station.ReadParentAsync(0x4000).WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(0, await station.ReadParentAsync(0x5000).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ReadsTheLogPositionAndTheRecordsOfARange()
    {
        using IONMasterStation station = await device.ConnectAsync();
        // The event log manager's handle comes from the feature manager, which was read during
        // connect.
        ushort log = station.GetEventLogClass().Handle;

        Assert.Equal(6u, (await station.ReadLogPositionAsync(log))!.Value.Value);

        // The range includes both ends, so 2 to 4 returns three records.
        IONLogArray records = (await station.ReadLogRecordsAsync(log, new IONRange(2, 4)))!;

        Assert.Equal([2u, 3u, 4u], records.Select(record => (uint)record.LogPosition));
        Assert.Equal(new DateTime(2026, 12, 1, 0, 3, 0, DateTimeKind.Utc), records[1].Timestamp!.Value.Value);
        Assert.Equal(30u, (uint)((IONEvent)records[1].LogValue!).Priority);
    }

    [Fact]
    public async Task ExecutesARawProgram()
    {
        using IONMasterStation station = await device.ConnectAsync();

        // CreateProgram builds a program for one handle and method, and executing it yields that
        // statement's result, here a label string.
        IIONValue? value = await station.ExecuteProgramAsync(station.CreateProgram(0x4000, IONMethod.ReadLabel));

        Assert.Equal("Voltage A", Assert.IsType<IONString>(value).Value);
    }

    [Fact]
    public async Task LooksUpAManagerClass()
    {
        using IONMasterStation station = await device.ConnectAsync();

        Assert.True(station.TryGetManagerClass(IONClassType.EventLog, out IONManagerClass? manager));
        Assert.Equal(0x6000, manager.Handle);
        Assert.Same(station, manager.Source);
        // The device offers no waveform recorder, so this lookup returns false.
        Assert.False(station.TryGetManagerClass(IONClassType.WaveformRecorder, out _));
    }

    [Fact]
    public async Task AnUnknownHandleEndsInAnApplicationLayerException()
    {
        using IONMasterStation station = await device.ConnectAsync();

        IONApplicationLayerException ex = await Assert.ThrowsAsync<IONApplicationLayerException>(() => station.ReadNumericRegisterAsync(0x1234));

        // The device's exception code and reason text reach the caller inside the thrown
        // exception.
        Assert.Equal(IONExceptionCode.InvalidHandle, ex.IONException.ExceptionCode);
        Assert.Equal("Unknown handle 0x1234", ex.IONException.Reason!.Value);
    }

    [Fact]
    public async Task ACorruptReplyIsReportedAndTheRequestRetried()
    {
        using IONMasterStation station = await device.ConnectAsync();
        List<string> problems = [];
        // The handler is subscribed after connect, so it collects only problems that arise during
        // the read below.
        station.ProcessException += (_, e) => problems.Add(e.Argument.Message);

        Assert.Equal(7f, (await station.ReadNumericRegisterAsync(0x4FFF))!.Value.Value);
        // The corrupt reply is reported, yet the read still returns the value, which shows the
        // request was sent again.
        Assert.Contains(problems, problem => problem.StartsWith("Frame parsing exception: Frame checksum mismatch"));
    }

    [Fact]
    public async Task DisconnectEndsTheConnection()
    {
        // Not in a using block, because the station is disposed explicitly before the second half
        // of the test.
        IONMasterStation station = await device.ConnectAsync();
        // The first read is answered in two pieces 200 ms apart, so the others are still queued at Disconnect.
        Task<IONFloat?>[] reads = [station.ReadNumericRegisterAsync(0x4FFE), station.ReadNumericRegisterAsync(0x4001), station.ReadNumericRegisterAsync(0x4002)];

        station.Disconnect();

        Assert.False(station.IsConnected);
        // After Disconnect, a new request is cancelled rather than sent.
        await Assert.ThrowsAsync<OperationCanceledException>(() => station.ReadNumericRegisterAsync(0x4000));

        // The requests still queued behind the one in flight end as well.
        foreach (Task<IONFloat?> read in reads[1..])
            await Assert.ThrowsAsync<OperationCanceledException>(() => read.WaitAsync(TimeSpan.FromSeconds(10)));

        station.Dispose();

        // A station still trying to reach an absent device stops trying.
        TcpListener listener = new(IPAddress.Loopback, 0);
        // Binds an ephemeral port and releases it at once, which leaves a port where nothing
        // listens.
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        using IONMasterStation absent = new() { ConnectionString = $"server=127.0.0.1:{port}" };
        int attempts = 0;
        // Attempts are counted from status messages raised on another thread, hence Interlocked.
        absent.StatusMessage += (_, e) => { if (e.Argument.StartsWith("Attempting connection")) Interlocked.Increment(ref attempts); };
        absent.Connect();
        // Gives the station time to try at least once before Disconnect.
        await Task.Delay(700);

        absent.Disconnect();
        int attemptsAtDisconnect = Volatile.Read(ref attempts);
        await Task.Delay(2000);

        // At most one attempt may already be under way at Disconnect, and any more would mean the
        // retries went on.
        Assert.InRange(Volatile.Read(ref attempts), 1, attemptsAtDisconnect + 1);
    }
}
