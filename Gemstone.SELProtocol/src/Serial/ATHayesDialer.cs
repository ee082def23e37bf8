using Gemstone.StringExtensions;
using System.IO.Ports;

namespace Gemstone.SELProtocol.Serial;

/// <summary>
/// Represents an AT Hayes dialer.
/// </summary>
/// <param name="phoneNumber">The destination number to dial.</param>
public class ATHayesDialer(string phoneNumber)
{
    #region [ Properties ]

    private string PhoneNumber { get; } = phoneNumber;

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Dials destination number.
    /// </summary>
    /// <param name="serialPort">The serial port.</param>
    public void Dial(SerialPort serialPort)
    {
        // Each setup command must answer OK or dialing stops with InvalidDataException; Q0V1 turns
        // on verbose text replies, which GetCode depends on.
        ExpectOK(serialPort, "ATQ0V1X4"); // Initiate communication.
        ExpectOK(serialPort, "ATE0S0=0"); // Turn off echo and don't auto answer.
        ExpectOK(serialPort, "AT&D2"); // Set DTR active and enable hang up on low DTR.
        ExpectOK(serialPort, "ATS7=90"); // 90 second timeout.

        Send(serialPort, $"ATDT{PhoneNumber}");

        ATHayesResultCode code;

        // RING replies can come before the dial result, so they are skipped until another code
        // arrives.
        do
        {
            code = ReadResponse(serialPort);
        }
        while (code is ATHayesResultCode.Ring);

        if (!ATHayesResultMessage.IsConnectCode(code))
            throw new InvalidDataException($"Unexpected response code when dialing: {code}");
    }

    /// <summary>
    /// Hangs up the line.
    /// </summary>
    /// <param name="serialPort">The serial port.</param>
    public void HangUp(SerialPort serialPort)
    {
        // With AT&D2 set during Dial, dropping DTR makes the modem hang up.
        serialPort.DtrEnable = false;
    }

    private static void Send(SerialPort serialPort, string command)
    {
        // Hayes commands are lines so NewLine must be '\r'
        serialPort.Write(command.EnsureEnd('\r'));
    }

    private static ATHayesResultCode ReadResponse(SerialPort serialPort)
    {
        string result;

        // Blank lines between the echoed command and the result are skipped; ReadLine throws
        // TimeoutException on the port's read timeout.
        do
        {
            result = serialPort.ReadLine();
        }
        while (result == string.Empty);

        // Text that is not an exact known message throws ArgumentOutOfRangeException, so leading
        // or trailing whitespace left by ReadLine causes a failure here.
        return ATHayesResultMessage.GetCode(result);
    }

    private static void ExpectOK(SerialPort serialPort, string command)
    {
        Send(serialPort, command);
        ATHayesResultCode result = ReadResponse(serialPort);

        if (result is ATHayesResultCode.OK)
            return;

        throw new InvalidDataException($"Unexpected modem response {result} to command {command}");
    }

    #endregion
}
