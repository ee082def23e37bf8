namespace Gemstone.SELProtocol.Serial;

/// <summary>
/// AT Hayes interrogation result codes.
/// </summary>
/// <remarks>
/// Numerical result codes are suitable when echo is
/// disabled; verbose codes will be used otherwise.
/// </remarks>
public enum ATHayesResultCode
{
    /// <summary>
    /// Indicates that a command line has been executed,
    /// and that the module is ready to accept a new
    /// command.
    /// </summary>
    OK = 0,

    /// <summary>
    /// Indicates that a connection has been established.
    /// </summary>
    Connect = 1,

    /// <summary>
    /// Indicates that the module has detected an incoming ring signal
    /// on the telephone line. Only reported if unsolicited result codes
    /// have been enabled.
    /// </summary>
    Ring = 2,

    /// <summary>
    /// Indicates that the carrier signal has been lost or was never detected.
    /// </summary>
    NoCarrier = 3,

    /// <summary>
    /// Indicates that an error has occurred in the command line.
    /// </summary>
    Error = 4,

    /// <summary>
    /// Indicates that the connection rate is 1200 bits per second.
    /// </summary>
    Connect1200 = 5,

    /// <summary>
    /// Indicates that dial tone has not been detected.
    /// Only reported if this unsolicited result code has been enabled.
    /// </summary>
    NoDialtone = 6,

    /// <summary>
    /// Indicates that the target is busy.
    /// Only reported if this unsolicited result code has been enabled.
    /// </summary>
    Busy = 7,

    /// <summary>
    /// Indicates that silence has not been detected.
    /// Only reported if this unsolicited result code has been enabled.
    /// </summary>
    NoAnswer = 8,

    /// <summary>
    /// Indicates that the connection rate is 2400 bits per second.
    /// </summary>
    Connect2400 = 10,

    /// <summary>
    /// Indicates that the connection rate is 4800 bits per second.
    /// </summary>
    Connect4800 = 11,

    /// <summary>
    /// Indicates that the connection rate is 9600 bits per second.
    /// </summary>
    Connect9600 = 12,

    /// <summary>
    /// Indicates that the connection rate is 14400 bits per second.
    /// </summary>
    Connect14400 = 13,

    /// <summary>
    /// Indicates that the connection rate is 19200 bits per second.
    /// </summary>
    Connect19200 = 14,

    /// <summary>
    /// Indicates that the connection rate is 1200 bits per second.
    /// </summary>
    Connect1200_75 = 22,

    /// <summary>
    /// Indicates that the connection rate is 75 bits per second.
    /// </summary>
    Connect75_1200 = 23,

    /// <summary>
    /// Indicates that the connection rate is 7200 bits per second.
    /// </summary>
    Connect7200 = 24,

    /// <summary>
    /// Indicates that the connection rate is 12000 bits per second.
    /// </summary>
    Connect12000 = 25,

    /// <summary>
    /// Indicates that the connection rate is 38400 bits per second.
    /// </summary>
    Connect38400 = 28
}
