namespace Gemstone.SELProtocol.Tests;

public class SELConnectionTests(SELDeviceProcess device) : IClassFixture<SELDeviceProcess>
{
    /// <summary>
    /// Returns a fresh builder on each call, with a five-second timeout, so each test adds only its
    /// own options.
    /// </summary>
    private SELConnectionBuilder Telnet() =>
        (SELConnectionBuilder)new SELConnectionBuilder().UseTelnet("127.0.0.1", device.Port).UseTimeout(TimeSpan.FromSeconds(5));

    [Fact]
    public void BuildsOverTelnetWithPasswordsAtTwoLevelsAndSendsACommand()
    {
        List<byte> traced = [];

        using SELConnection connection = Telnet()
            .UsePasswordLevel1("OTTER")
            .UsePasswordLevel2("TAIL")
            .UseTraceHandler(bytes => traced.AddRange(bytes.ToArray()))
            .Build();

        Assert.Equal(SELAccessLevel.Level2, connection.AccessLevel);
        // The ID reply is returned as the device's checksummed CSV lines, without the final line
        // break.
        Assert.Equal("\"FID=SEL-STANDIN-RELAY-R100\",\"075C\"\r\n\"DEVID=RELAY\",\"0396\"", connection.SendCommand("ID"));
        // The trace handler also sees the login traffic, including the password prompt.
        Assert.Contains("Password: ? ", System.Text.Encoding.ASCII.GetString(traced.ToArray()));
    }

    [Fact]
    public void OpensATransparentConnectionToANestedDeviceAndClosesItWithItsTerminationString()
    {
        // A device of its own, whose log holds this connection's lines alone.
        using SELDeviceProcess ownDevice = new();

        // NextLogLine reads the device's log in order, so this device's log must hold only this
        // test's lines.
        using (SELConnection connection = new SELConnectionBuilder()
            .UseTelnet("127.0.0.1", ownDevice.Port)
            .UsePasswordLevel1("OTTER")
            .UseTransparentConnection("2", remote => remote.UsePasswordLevel1("FEED").UseTerminationString("<END2>", TimeSpan.FromMilliseconds(50)))
            .Build())
        {
            Assert.Equal(SELAccessLevel.Level1, connection.AccessLevel);
            Assert.Contains("DEVID=FEEDER", connection.SendCommand("ID"));
            Assert.Equal("RELAY: port 2 open", ownDevice.NextLogLine());
        }

        // Disposing sends the termination string, and the relay then logs port 2 as closed.
        Assert.Equal("RELAY: port 2 closed", ownDevice.NextLogLine());
    }

    [Fact]
    public void BuildsTheSameConnectionFromAConnectionString()
    {
        using SELConnection connection = new SELConnectionBuilder()
            .UseConnectionString($"hostname=127.0.0.1; port={device.Port}; timeout=5; passwordLevel1=OTTER; transparentConnection={{deviceID=2; passwordLevel1=FEED; passwordLevel2=FEED2; terminationString=<END2>}}")
            .Build();

        // Level 2 is reached through the nested device's second password.
        Assert.Equal(SELAccessLevel.Level2, connection.AccessLevel);
        Assert.Contains("DEVID=FEEDER", connection.SendCommand("ID"));
    }

    [Fact]
    public void AnInvalidPasswordEndsTheBuild()
    {
        SELException ex = Assert.Throws<SELException>(() => Telnet().UsePasswordLevel1("OTTER").UsePasswordLevel2("WRONG").Build());

        Assert.Equal(SELResponse.InvalidPassword, ex.Message);
    }

    [Fact]
    public void ABlockedPortEndsTheBuild()
    {
        // The device refuses port 3, so the build throws with the device's text.
        SELException ex = Assert.Throws<SELException>(() => Telnet().UsePasswordLevel1("OTTER").UseTransparentConnection("3", _ => { }).Build());

        Assert.Equal("Unable to connect, Port 3 blocked by NOCONN bit.", ex.Message);
    }

    [Fact]
    public void AnInvalidCommandOrAccessLevelThrowsWithTheDevicesText()
    {
        using SELConnection connection = Telnet().Build();

        // No passwords were given, so the connection stays at level 0.
        Assert.Equal(SELAccessLevel.Level0, connection.AccessLevel);
        Assert.Equal(SELResponse.InvalidCommand, Assert.Throws<SELException>(() => connection.SendCommand("FLY")).Message);
        // 2AC needs a higher access level, so the device rejects it.
        Assert.Equal(SELResponse.InvalidAccessLevel, Assert.Throws<SELException>(() => connection.SendCommand("2AC")).Message);
    }
}
