/*
 * Builds relay connections over SSH, a serial pty and a simulated modem against local peers, with
 * the SSH server shared by the class through its fixture. Each test either sends the ID command
 * and looks for the device ID in the reply, or checks how a failure surfaces.
 */
using System.IO.Ports;
using Gemstone.SELProtocol.SSH;
using Gemstone.Tests;
using Renci.SshNet;

namespace Gemstone.SELProtocol.Tests;

/// <summary>
/// The SSH, serial and dial-up jobs against real local peers.
/// </summary>
public class LocalPeerTests(SshPeer ssh) : IClassFixture<SshPeer>
{
    private static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public void SendsACommandOverSSH()
    {
        using SELConnection connection = new SELConnectionBuilder()
            .UseSSH("127.0.0.1", ssh.Port, SshPeer.UserName, SshPeer.Password)
            .UseTimeout(s_timeout)
            .UsePasswordLevel1("OTTER")
            .Build();

        // The level 1 password was accepted, so the connection stays at that level.
        Assert.Equal(SELAccessLevel.Level1, connection.AccessLevel);
        Assert.Contains("DEVID=RELAY", connection.SendCommand("ID"));
    }

    [Fact]
    public void TheSSHTransportTimesOutWhenTheDeviceIsSilent()
    {
        // A bare SSH client with no relay login, so nothing is sent and the peer stays silent.
        SshClient client = new("127.0.0.1", ssh.Port, SshPeer.UserName, SshPeer.Password);
        client.Connect();
        using SSHTransportLayer transport = new(client);

        // When no byte arrives within 300 ms, Read returns the Timeout sentinel instead of
        // throwing.
        Assert.Equal(ITransportLayer.Timeout, transport.Read(new byte[64], TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public void SendsACommandOverTheSerialLine()
    {
        using SerialPeer serial = new();

        using SELConnection connection = new SELConnectionBuilder()
            .UseSerial(serial.PortName, 9600, Parity.None, 8, StopBits.One)
            .UseTimeout(s_timeout)
            .UsePasswordLevel1("OTTER")
            .Build();

        Assert.Contains("DEVID=RELAY", connection.SendCommand("ID"));
    }

    [Fact]
    public void DialsUpThroughTheModemAndSendsACommand()
    {
        using SerialPeer serial = new("--modem");

        // Left out of a using block because Dispose is called by the assertion below, which
        // expects it to throw.
        SELConnection connection = new SELConnectionBuilder()
            .UseConnectionString($"portName={serial.PortName}; baudRate=9600; phoneNumber=5551234; timeout=10; passwordLevel1=OTTER")
            .Build();

        Assert.Equal(SELAccessLevel.Level1, connection.AccessLevel);
        Assert.Contains("DEVID=RELAY", connection.SendCommand("ID"));

        // A pty has no modem lines: hanging up by dropping DTR fails there.
        Assert.ThrowsAny<IOException>(connection.Dispose);
    }

    [Fact]
    public void ABusyNumberEndsInTheDialersError()
    {
        using SerialPeer serial = new("--modem --busy 5550000");

        InvalidDataException ex = Assert.Throws<InvalidDataException>(() => new SELConnectionBuilder()
            .UseSerial(serial.PortName, 9600, Parity.None, 8, StopBits.One)
            .UseDialUp("5550000")
            .UseTimeout(s_timeout)
            .Build());

        // The modem peer answers Busy for this number, and the builder turns that result code into
        // the exception's message.
        Assert.Equal("Unexpected response code when dialing: Busy", ex.Message);
    }
}
