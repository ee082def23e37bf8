using Gemstone.Conversion;

namespace Gemstone.SELProtocol.TELNET;

/// <summary>
/// Specifies negotiable options in the Telnet protocol.
/// The complete list of options is available at http://www.iana.org/assignments/telnet-options/telnet-options.xhtml
/// </summary>
public enum TelnetOption : byte
{
    /// <summary>
    /// 8-bit data path.
    /// </summary>
    BinaryTransmission = 0,

    /// <summary>
    /// Remote echo.
    /// </summary>
    Echo = 1,

    /// <summary>
    /// Reconnect to another destination.
    /// </summary>
    Reconnection = 2,

    /// <summary>
    /// Suppress half-duplex go-ahead signal.
    /// </summary>
    SuppressGoAhead = 3,

    /// <summary>
    /// Negotiates about message sizes.
    /// </summary>
    ApproxMessageSizeNegotiation = 4,

    /// <summary>
    /// Indicates the status of Telnet options.
    /// </summary>
    Status = 5,

    /// <summary>
    /// Timing mark.
    /// </summary>
    TimingMark = 6,

    /// <summary>
    /// Remote controlled transmission and echoing.
    /// </summary>
    RemoteControlledTransandEcho = 7,

    /// <summary>
    /// Negotiates the line width of the output area.
    /// </summary>
    OutputLineWidth = 8,

    /// <summary>
    /// Negotiates the length of the output area.
    /// </summary>
    OutputPageSize = 9,

    /// <summary>
    /// Negotiates the disposition of carriage return output.
    /// </summary>
    OutputCarriageReturnDisposition = 10,

    /// <summary>
    /// Negotiates the allocation of horizontal tab stops.
    /// </summary>
    OutputHorizontalTabStops = 11,

    /// <summary>
    /// Negotiates the disposition of horizontal tab output.
    /// </summary>
    OutputHorizontalTabDisposition = 12,

    /// <summary>
    /// Negotiates the disposition of formfeed output.
    /// </summary>
    OutputFormfeedDisposition = 13,

    /// <summary>
    /// Negotiates the allocation of vertical tabstops.
    /// </summary>
    OutputVerticalTabstops = 14,

    /// <summary>
    /// Negotiates the disposition of vertical tab output.
    /// </summary>
    OutputVerticalTabDisposition = 15,

    /// <summary>
    /// Negotiates the disposition of carriage/linefeed output.
    /// </summary>
    OutputLinefeedDisposition = 16,

    /// <summary>
    /// Negotiates service of extended ASCII character set.
    /// </summary>
    ExtendedASCII = 17,

    /// <summary>
    /// Provides a device-level method for logging out.
    /// </summary>
    Logout = 18,

    /// <summary>
    /// Provides a device-level method for byte macros.
    /// </summary>
    ByteMacro = 19,

    /// <summary>
    /// a method for transmitting calls to and from a data entry terminal.
    /// </summary>
    DataEntryTerminal = 20,

    /// <summary>
    /// Method for sending SUPDUP protocol strings.
    /// </summary>
    SUPDUP = 21,

    /// <summary>
    /// Method for sending SUPDUP output.
    /// </summary>
    SUPDUPOutput = 22,

    /// <summary>
    /// Used to negotiate a Location Name for the remote end.
    /// </summary>
    SendLocation = 23,

    /// <summary>
    /// Used to negotiate terminal type.
    /// </summary>
    TerminalType = 24,

    /// <summary>
    /// Identifies the termination character for prompts.
    /// </summary>
    EndOfRecord = 25,

    /// <summary>
    /// Provides identification and authentication.
    /// </summary>
    TACACSUserIdentification = 26,

    /// <summary>
    /// Tells the receiving end to mark its output until the sender sends a synch.
    /// </summary>
    OutputMarking = 27,

    /// <summary>
    /// Tells the receiving end the number of the device's location.
    /// </summary>
    TerminalLocationNumber = 28,

    /// <summary>
    /// IBM 327 Emulation.
    /// </summary>
    Telnet3270Regime = 29,

    /// <summary>
    /// Packet Assembler/Disassembler (PAD) X.3.
    /// </summary>
    X3_PAD = 30,

    /// <summary>
    /// Negotiates the window size of the terminal.
    /// </summary>
    NegotiateAboutWindowSize = 31,

    /// <summary>
    /// Negotiates the speed of the remote terminal.
    /// </summary>
    TerminalSpeed = 32,

    /// <summary>
    /// Represents Remote Flow Control mechanisms.
    /// </summary>
    RemoteFlowControl = 33,

    /// <summary>
    /// Allows a terminal to operate in linemode.
    /// </summary>
    Linemode = 34,

    /// <summary>
    /// Used to negotiate a Display Location for the remote end.
    /// </summary>
    XDisplayLocation = 35,

    /// <summary>
    /// Used to decide the Environment variables transmitted on a connection.
    /// </summary>
    EnvironmentOption = 36,

    /// <summary>
    /// Used to negotiate any type of authentication on a connection
    /// </summary>
    AuthenticationOption = 37,

    /// <summary>
    /// Used to negotiate the use of encryption on the connection
    /// </summary>
    EncryptionOption = 38,

    /// <summary>
    /// Used to decide the Environment variables transmitted on a connection.
    /// </summary>
    NewEnvironmentOption = 39,

    /// <summary>
    /// Allows a terminal to operate in 3270 mode.
    /// </summary>
    TN3270E = 40,

    /// <summary>
    /// Finds XAUTH credentials from an application that needs security.
    /// </summary>
    XAUTH = 41,

    /// <summary>
    /// Allows the use of extended character sets.
    /// </summary>
    CHARSET = 42,

    /// <summary>
    /// Allows the use of virtual serial ports over Telnet.
    /// </summary>
    TelnetRemoteSerialPort = 43,

    /// <summary>
    /// Transports Com Port Control Options.
    /// </summary>
    ComPortControlOption = 44,

    /// <summary>
    /// Suppress local echo.
    /// </summary>
    TelnetSuppressLocalEcho = 45,

    /// <summary>
    /// Allows the use of transport layer security.
    /// </summary>
    TelnetStartTLS = 46,

    /// <summary>
    /// Provides a method to 'upgrade' the Telnet session to a more feature-rich protocol.
    /// Kermit is described http://www.columbia.edu/kermit/.
    /// </summary>
    KERMIT = 47,

    /// <summary>
    /// Provides a basic send/mailto: URL handling service.
    /// </summary>
    SEND_URL = 48,

    /// <summary>
    /// Allows the transport of XDisplayLocation info for tunneled X-Window traffic.
    /// </summary>
    FORWARD_X = 49,

    /// <summary>
    /// Official name "Telnet Logon". Local name "Pragma Logon".
    /// </summary>
    TELOPT_PRAGMA_LOGON = 138,

    /// <summary>
    /// Official name "Telnet SSPI Logon". Local name "Server SSPI Logon".
    /// </summary>
    TELOPT_SSPI_LOGON = 139,

    /// <summary>
    /// Official name "Telnet Simulated Heart Beat". Local name "Pragma Heart Beat".
    /// </summary>
    TELOPT_PRAGMA_HEARTBEAT = 140,

    /// <summary>
    /// Extended-Options-List.
    /// </summary>
    Extended_Options_List = 255
}
