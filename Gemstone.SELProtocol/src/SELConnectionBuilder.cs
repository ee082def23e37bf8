using System.Globalization;
using System.Net.Sockets;
using System.IO.Ports;
using Gemstone.StringExtensions;
using Gemstone.SELProtocol.Serial;
using Gemstone.SELProtocol.SSH;
using Gemstone.SELProtocol.TELNET;
using Renci.SshNet;

namespace Gemstone.SELProtocol;

/// <summary>
/// Defines an interface for building and configuring a SEL connection.
/// </summary>
/// <remarks>
/// This interface provides methods to configure connection parameters such as connection strings,
/// serial port settings, Telnet or SSH host details, timeouts, and access levels.
/// </remarks>
public interface ISELConnectionBuilder
{
    #region [ Properties ]

    #endregion

    #region [ Public Methods ]
    /// <summary>
    /// Configures the connection using the specified connection string.
    /// </summary>
    /// <param name="connectionString">The connection string used to configure the connection.</param>
    ISELConnectionBuilder UseConnectionString(string connectionString);

    /// <summary>
    /// Configures the connection to use a serial port with the specified parameters.
    /// </summary>
    /// <param name="portName">The name of the serial port (e.g., "COM1").</param>
    /// <param name="baudRate">The baud rate for the serial communication.</param>
    /// <param name="parity">The parity check protocol for the serial communication.</param>
    /// <param name="dataBits">The number of data bits per byte.</param>
    /// <param name="stopBits">The number of stop bits per byte.</param>
    ISELConnectionBuilder UseSerial(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits);

    /// <summary>
    /// Configures the connection to use a Telnet server.
    /// </summary>
    /// <param name="hostname">The hostname or IP address of the Telnet server.</param>
    /// <param name="port">The port number of the Telnet server.</param>
    ISELConnectionBuilder UseTelnet(string hostname, int port);

    /// <summary>
    /// Configures the connection to use an SSH server.
    /// </summary>
    /// <param name="host">The hostname or IP address of the SSH server.</param>
    /// <param name="port">The port number of the SSH server.</param>
    /// <param name="username">The username for SSH authentication.</param>
    /// <param name="password">The password for SSH authentication.</param>
    ISELConnectionBuilder UseSSH(string host, int port, string username, string password);

    /// <summary>
    /// Configures the timeout for the connection.
    /// </summary>
    /// <param name="timeout">The timeout duration.</param>
    ISELConnectionBuilder UseTimeout(TimeSpan timeout);

    /// <summary>
    /// Configures the connection to use dial-up with the specified phone number.
    /// </summary>
    /// <param name="phoneNumber">The phone number to dial for the connection.</param>
    ISELConnectionBuilder UseDialUp(string phoneNumber);

    /// <summary>
    /// Configures the connection to authenticate at the specified access level 1.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ISELConnectionBuilder UsePasswordLevel1(string password);

    /// <summary>
    /// Configures the connection to authenticate at the specified access level B.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ISELConnectionBuilder UsePasswordLevelB(string password);

    /// <summary>
    /// Configures the connection to authenticate at the specified access level P.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ISELConnectionBuilder UsePasswordLevelP(string password);

    /// <summary>
    /// Configures the connection to authenticate at the specified access level A.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ISELConnectionBuilder UsePasswordLevelA(string password);

    /// <summary>
    /// Configures the connection to authenticate at the specified access level O.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ISELConnectionBuilder UsePasswordLevelO(string password);

    /// <summary>
    /// Configures the connection to authenticate at the specified access level 2.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ISELConnectionBuilder UsePasswordLevel2(string password);

    /// <summary>
    /// Configures the connection to authenticate at the specified access level C.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ISELConnectionBuilder UsePasswordLevelC(string password);

    /// <summary>
    /// Configures the connection to open a transparent connection to a remote device.
    /// </summary>
    /// <param name="deviceID">The device ID of the device to connect to.</param>
    /// <param name="configure">A delegate to configure additional transparent connection settings.</param>
    ISELConnectionBuilder UseTransparentConnection(string deviceID, Action<ITransparentConnectionBuilder> configure);

    /// <summary>
    /// Configures the connection to use the specified trace handler.
    /// </summary>
    /// <param name="traceHandler">The trace handler.</param>
    ISELConnectionBuilder UseTraceHandler(TraceHandler traceHandler);

    /// <summary>
    /// Builds the SEL connection with the specified parameters.
    /// </summary>
    SELConnection Build();
    #endregion

}

/// <summary>
/// Defines an interface for building and configuring a transparent connection through another SEL device.
/// </summary>
/// <remarks>
/// This interface provides methods to configure authentication, termination strings, and nested transparent connections
/// when connecting transparently through another SEL device.
/// </remarks>
public interface ITransparentConnectionBuilder
{
    #region [ Properties ]

    #endregion

    #region [ Public Methods ]
    /// <summary>
    /// Configures the transparent connection to authenticate at the specified access level 1.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ITransparentConnectionBuilder UsePasswordLevel1(string password);

    /// <summary>
    /// Configures the transparent connection to authenticate at the specified access level B.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ITransparentConnectionBuilder UsePasswordLevelB(string password);

    /// <summary>
    /// Configures the transparent connection to authenticate at the specified access level P.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ITransparentConnectionBuilder UsePasswordLevelP(string password);

    /// <summary>
    /// Configures the transparent connection to authenticate at the specified access level A.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ITransparentConnectionBuilder UsePasswordLevelA(string password);

    /// <summary>
    /// Configures the transparent connection to authenticate at the specified access level O.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ITransparentConnectionBuilder UsePasswordLevelO(string password);

    /// <summary>
    /// Configures the transparent connection to authenticate at the specified access level 2.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ITransparentConnectionBuilder UsePasswordLevel2(string password);

    /// <summary>
    /// Configures the transparent connection to authenticate at the specified access level C.
    /// </summary>
    /// <param name="password">The password for the specified access level.</param>
    ITransparentConnectionBuilder UsePasswordLevelC(string password);

    /// <summary>
    /// Configures the transparent connection to use the specified termination string.
    /// </summary>
    /// <param name="terminationString">The termination string.</param>
    ITransparentConnectionBuilder UseTerminationString(string terminationString);

    /// <summary>
    /// Configures the transparent connection to use the specified termination string.
    /// </summary>
    /// <param name="terminationString">The termination string.</param>
    /// <param name="idleTimeBefore">The idle time before sending the termination string.</param>
    ITransparentConnectionBuilder UseTerminationString(string terminationString, TimeSpan idleTimeBefore);

    /// <summary>
    /// Configures the transparent connection to use the specified termination string.
    /// </summary>
    /// <param name="terminationString">The termination string.</param>
    /// <param name="idleTimeBefore">The idle time before sending the termination string.</param>
    /// <param name="idleTimeAfter">The idle time after sending the termination string.</param>
    ITransparentConnectionBuilder UseTerminationString(string terminationString, TimeSpan idleTimeBefore, TimeSpan idleTimeAfter);

    /// <summary>
    /// Configures the transparent connection to open a transparent connection to a remote device.
    /// </summary>
    /// <param name="deviceID">The device ID of the device to connect to.</param>
    /// <param name="configure">A delegate to configure additional transparent connection settings.</param>
    ITransparentConnectionBuilder UseTransparentConnection(string deviceID, Action<ITransparentConnectionBuilder> configure);
    #endregion
}

/// <summary>
/// Builds a <see cref="SELConnection"/> over telnet, SSH or a serial line (dialing up where a phone
/// number is given), logs in and opens the transparent connections. Every option takes effect when
/// <see cref="Build"/> runs.
/// </summary>
public class SELConnectionBuilder : ISELConnectionBuilder
{
    #region [ Properties ]

    private Func<ITransportLayer>? CreateTransport { get; set; }

    private TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);

    private string? PhoneNumber { get; set; }

    private TraceHandler? TraceHandler { get; set; }

    /// <summary>
    /// The device connected to directly: its passwords and its transparent connection.
    /// </summary>
    private TransparentConnectionBuilder LocalDevice { get; } = new(string.Empty);

    #endregion

    #region [ Methods ]

    /// <inheritdoc />
    /// <remarks>
    /// The keys are the builder methods' parameter names: <c>portName</c>, <c>baudRate</c>,
    /// <c>parity</c>, <c>dataBits</c> and <c>stopBits</c> for a serial line; <c>hostname</c> and
    /// <c>port</c> for telnet, with <c>username</c> and <c>password</c> for SSH; <c>phoneNumber</c>;
    /// <c>timeout</c> in seconds; <c>passwordLevel1</c> … <c>passwordLevelC</c>; and
    /// <c>transparentConnection={deviceID=…; …}</c> with the transparent connection's settings.
    /// </remarks>
    public ISELConnectionBuilder UseConnectionString(string connectionString)
    {
        Dictionary<string, string> settings = connectionString.ParseKeyValuePairs();

        if (settings.TryGetValue("timeout", out string? timeout))
            UseTimeout(TimeSpan.FromSeconds(double.Parse(timeout, CultureInfo.InvariantCulture)));

        if (settings.TryGetValue("portName", out string? portName))
            UseSerial(portName, GetInt32(settings, "baudRate", 9600), Enum.Parse<Parity>(settings.GetValueOrDefault("parity", "None"), true), GetInt32(settings, "dataBits", 8), Enum.Parse<StopBits>(settings.GetValueOrDefault("stopBits", "One"), true));

        if (settings.TryGetValue("hostname", out string? hostname))
        {
            if (settings.TryGetValue("username", out string? username))
                UseSSH(hostname, GetInt32(settings, "port", 22), username, settings.GetValueOrDefault("password", string.Empty));
            else
                UseTelnet(hostname, GetInt32(settings, "port", 23));
        }

        if (settings.TryGetValue("phoneNumber", out string? phoneNumber))
            UseDialUp(phoneNumber);

        LocalDevice.UseSettings(settings);

        return this;
    }

    /// <inheritdoc />
    public ISELConnectionBuilder UseSerial(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
    {
        CreateTransport = () =>
        {
            // The dialer reads the modem's verbose replies by line.
            SerialPort serialPort = new(portName, baudRate, parity, dataBits, stopBits)
            {
                NewLine = "\r\n",
                ReadTimeout = (int)Timeout.TotalMilliseconds,
                WriteTimeout = (int)Timeout.TotalMilliseconds
            };

            serialPort.Open();

            try
            {
                return new SerialTransportLayer(serialPort, PhoneNumber is null ? null : new ATHayesDialer(PhoneNumber));
            }
            catch
            {
                serialPort.Dispose();
                throw;
            }
        };

        return this;
    }

    /// <inheritdoc />
    public ISELConnectionBuilder UseTelnet(string hostname, int port)
    {
        CreateTransport = () =>
        {
            TcpClient tcpClient = new();

            try
            {
                using CancellationTokenSource cancellationSource = new(Timeout);
                tcpClient.ConnectAsync(hostname, port, cancellationSource.Token).AsTask().GetAwaiter().GetResult();
                return new TelnetTransportLayer(tcpClient);
            }
            catch
            {
                tcpClient.Dispose();
                throw;
            }
        };

        return this;
    }

    /// <inheritdoc />
    public ISELConnectionBuilder UseSSH(string host, int port, string username, string password)
    {
        CreateTransport = () =>
        {
            SshClient sshClient = new(host, port, username, password);
            sshClient.ConnectionInfo.Timeout = Timeout;

            try
            {
                sshClient.Connect();
                return new SSHTransportLayer(sshClient);
            }
            catch
            {
                sshClient.Dispose();
                throw;
            }
        };

        return this;
    }

    /// <inheritdoc />
    public ISELConnectionBuilder UseTimeout(TimeSpan timeout)
    {
        Timeout = timeout;
        return this;
    }

    /// <inheritdoc />
    /// <remarks>Dialing applies to a serial line.</remarks>
    public ISELConnectionBuilder UseDialUp(string phoneNumber)
    {
        PhoneNumber = phoneNumber;
        return this;
    }

    /// <inheritdoc />
    public ISELConnectionBuilder UsePasswordLevel1(string password) => UsePassword(SELAccessLevel.Level1, password);

    /// <inheritdoc />
    public ISELConnectionBuilder UsePasswordLevelB(string password) => UsePassword(SELAccessLevel.LevelB, password);

    /// <inheritdoc />
    public ISELConnectionBuilder UsePasswordLevelP(string password) => UsePassword(SELAccessLevel.LevelP, password);

    /// <inheritdoc />
    public ISELConnectionBuilder UsePasswordLevelA(string password) => UsePassword(SELAccessLevel.LevelA, password);

    /// <inheritdoc />
    public ISELConnectionBuilder UsePasswordLevelO(string password) => UsePassword(SELAccessLevel.LevelO, password);

    /// <inheritdoc />
    public ISELConnectionBuilder UsePasswordLevel2(string password) => UsePassword(SELAccessLevel.Level2, password);

    /// <inheritdoc />
    public ISELConnectionBuilder UsePasswordLevelC(string password) => UsePassword(SELAccessLevel.LevelC, password);

    /// <inheritdoc />
    public ISELConnectionBuilder UseTransparentConnection(string deviceID, Action<ITransparentConnectionBuilder> configure)
    {
        LocalDevice.UseTransparentConnection(deviceID, configure);
        return this;
    }

    /// <inheritdoc />
    public ISELConnectionBuilder UseTraceHandler(TraceHandler traceHandler)
    {
        TraceHandler = traceHandler;
        return this;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Connects, wakes the device with carriage returns until it prompts, enters each password in
    /// <see cref="SELAccessLevel"/> order, then opens each transparent connection and logs in to
    /// the device behind it likewise.
    /// </remarks>
    /// <exception cref="InvalidOperationException">No serial, telnet or SSH transport is configured.</exception>
    /// <exception cref="SELException">A password is invalid or a port is refused.</exception>
    public SELConnection Build()
    {
        if (CreateTransport is null)
            throw new InvalidOperationException("No transport configured: use a serial line, telnet or SSH");

        ITransportLayer transport = CreateTransport();

        if (TraceHandler is not null)
            transport.TraceHandler = TraceHandler;

        SELConnection connection = new(transport, Timeout);

        try
        {
            connection.Wake();
            connection.LogIn(LocalDevice.Passwords);

            for (TransparentConnectionBuilder? hop = LocalDevice.TransparentConnection; hop is not null; hop = hop.TransparentConnection)
            {
                connection.OpenTransparentConnection(hop.DeviceID, hop.Hop);
                connection.LogIn(hop.Passwords);
            }

            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private SELConnectionBuilder UsePassword(SELAccessLevel level, string password)
    {
        LocalDevice.Passwords[level] = password;
        return this;
    }

    private static int GetInt32(Dictionary<string, string> settings, string key, int defaultValue) =>
        settings.TryGetValue(key, out string? value) ? int.Parse(value, CultureInfo.InvariantCulture) : defaultValue;

    #endregion
}

/// <summary>
/// Builds the settings of a transparent connection: the remote device's passwords, the string that
/// closes the connection, and a further transparent connection from that device.
/// </summary>
/// <param name="deviceID">The device ID given to the PORT command.</param>
internal sealed class TransparentConnectionBuilder(string deviceID) : ITransparentConnectionBuilder
{
    #region [ Properties ]

    public string DeviceID { get; } = deviceID;

    public Dictionary<SELAccessLevel, string> Passwords { get; } = [];

    public SELConnection.TransparentHop Hop { get; private set; } = new(string.Empty, TimeSpan.Zero, TimeSpan.Zero);

    public TransparentConnectionBuilder? TransparentConnection { get; private set; }

    #endregion

    #region [ Methods ]

    public ITransparentConnectionBuilder UsePasswordLevel1(string password) => UsePassword(SELAccessLevel.Level1, password);

    public ITransparentConnectionBuilder UsePasswordLevelB(string password) => UsePassword(SELAccessLevel.LevelB, password);

    public ITransparentConnectionBuilder UsePasswordLevelP(string password) => UsePassword(SELAccessLevel.LevelP, password);

    public ITransparentConnectionBuilder UsePasswordLevelA(string password) => UsePassword(SELAccessLevel.LevelA, password);

    public ITransparentConnectionBuilder UsePasswordLevelO(string password) => UsePassword(SELAccessLevel.LevelO, password);

    public ITransparentConnectionBuilder UsePasswordLevel2(string password) => UsePassword(SELAccessLevel.Level2, password);

    public ITransparentConnectionBuilder UsePasswordLevelC(string password) => UsePassword(SELAccessLevel.LevelC, password);

    public ITransparentConnectionBuilder UseTerminationString(string terminationString) =>
        UseTerminationString(terminationString, TimeSpan.Zero, TimeSpan.Zero);

    public ITransparentConnectionBuilder UseTerminationString(string terminationString, TimeSpan idleTimeBefore) =>
        UseTerminationString(terminationString, idleTimeBefore, TimeSpan.Zero);

    public ITransparentConnectionBuilder UseTerminationString(string terminationString, TimeSpan idleTimeBefore, TimeSpan idleTimeAfter)
    {
        Hop = new SELConnection.TransparentHop(terminationString, idleTimeBefore, idleTimeAfter);
        return this;
    }

    public ITransparentConnectionBuilder UseTransparentConnection(string deviceID, Action<ITransparentConnectionBuilder> configure)
    {
        TransparentConnection = new TransparentConnectionBuilder(deviceID);
        configure(TransparentConnection);
        return this;
    }

    /// <summary>
    /// Applies the connection string keys <c>passwordLevel1</c> … <c>passwordLevelC</c>,
    /// <c>terminationString</c> with <c>idleTimeBefore</c> and <c>idleTimeAfter</c> in seconds, and a
    /// nested <c>transparentConnection={deviceID=…; …}</c>.
    /// </summary>
    public void UseSettings(Dictionary<string, string> settings)
    {
        foreach (SELAccessLevel level in Enum.GetValues<SELAccessLevel>())
        {
            if (settings.TryGetValue($"password{level}", out string? password))
                Passwords[level] = password;
        }

        if (settings.TryGetValue("terminationString", out string? terminationString))
            UseTerminationString(terminationString, GetSeconds(settings, "idleTimeBefore"), GetSeconds(settings, "idleTimeAfter"));

        if (settings.TryGetValue("transparentConnection", out string? transparentConnection))
        {
            Dictionary<string, string> transparentSettings = transparentConnection.ParseKeyValuePairs();
            UseTransparentConnection(transparentSettings["deviceID"], builder => ((TransparentConnectionBuilder)builder).UseSettings(transparentSettings));
        }
    }

    private TransparentConnectionBuilder UsePassword(SELAccessLevel level, string password)
    {
        Passwords[level] = password;
        return this;
    }

    private static TimeSpan GetSeconds(Dictionary<string, string> settings, string key) =>
        settings.TryGetValue(key, out string? value) ? TimeSpan.FromSeconds(double.Parse(value, CultureInfo.InvariantCulture)) : TimeSpan.Zero;

    #endregion
}
