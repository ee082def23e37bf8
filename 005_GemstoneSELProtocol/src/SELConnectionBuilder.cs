using System.IO.Ports;
using Gemstone.SELProtocol.Serial;
using Gemstone.SELProtocol.TELNET;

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
