/*
 * Sends and receives bytes over a raw TCP socket while handling Telnet framing. Read removes
 * negotiation sequences from the received bytes in place and answers DO and WILL requests, so
 * callers see only data. Write doubles every data byte that equals IAC. The parser state in
 * CurrentCommand and the per-option state in AcknowledgedModes persist across Read calls, so a
 * sequence split over two receives is still parsed.
 */
using System.Net.Sockets;

namespace Gemstone.SELProtocol.TELNET;

/// <summary>
/// Represents a telnet transport layer.
/// </summary>
public sealed class TelnetTransportLayer
    : ITransportLayer
{
    #region [ Fields ]

    /// <summary>
    /// Holds negotiation state for each option; a reply is sent only when the update for that
    /// option reports a change.
    /// </summary>
    private Dictionary<TelnetOption, TelnetMode> AcknowledgedModes;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="TelnetTransportLayer"/>.
    /// </summary>
    /// <param name="tcpClient">The connected TCP client, which the transport owns from then on.</param>
    public TelnetTransportLayer(TcpClient tcpClient)
    {
        TcpClient = tcpClient;
        AcknowledgedModes = [];
    }

    #endregion

    #region [ Properties ]

    /// <inheritdoc />
    public bool IsDataAvailable => TcpClient.Available > 0;

    /// <inheritdoc />
    public TraceHandler TraceHandler { get; set; } = _ => { };

    private TcpClient TcpClient { get; }

    /// <summary>
    /// Parser state between bytes: 0 means plain data, IAC means the last byte was IAC, and DO,
    /// DONT, WILL or WONT means the next byte names the option.
    /// </summary>
    private TelnetCommand CurrentCommand { get; set; }

    private bool IsDisposed { get; set; }

    #endregion

    #region [ Methods ]

    /// <inheritdoc />
    public int Read(Span<byte> buffer, TimeSpan timeout)
    {
        ThrowIfDisposed();

        if (!TcpClient.Connected)
            return ITransportLayer.EndOfStream;

        TcpClient.ReceiveTimeout = (int)timeout.TotalMilliseconds;

        // This Receive overload reports failures through error instead of throwing, so a timeout
        // is detected by its code and any other error is thrown as SocketException.
        int bytesReceived = TcpClient.Client.Receive(buffer, SocketFlags.None, out SocketError error);

        if (error is SocketError.TimedOut)
            return ITransportLayer.Timeout;

        if (error is not SocketError.Success)
            throw new SocketException((int)error);

        // A receive of zero bytes means the peer closed the connection.
        if (bytesReceived is 0)
            return ITransportLayer.EndOfStream;

        // The count can be 0 when every received byte was negotiation; the caller then gets zero
        // bytes read.
        int count = ConsumeCommands(buffer[..bytesReceived]);

        TraceHandler(buffer[..count]);

        return count;
    }

    /// <inheritdoc />
    public void Write(ReadOnlySpan<byte> buffer)
    {
        ThrowIfDisposed();

        ReadOnlySpan<byte> doubleIAC = [(byte)TelnetCommand.IAC, (byte)TelnetCommand.IAC];
        int start = 0;

        // Example: data A, IAC, B is sent as A, then IAC IAC, then B. Setting start past each
        // escaped byte keeps it from being sent twice, and a final empty slice sends nothing.
        for (int i = 0; i < buffer.Length; i++)
        {
            if ((TelnetCommand)buffer[i] == TelnetCommand.IAC)
            {
                if (start != i)
                    Send(buffer[start..i]);

                Send(doubleIAC);
                start = i + 1;
            }
        }

        Send(buffer[start..]);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (IsDisposed)
            return;

        try
        {
            TcpClient.Dispose();
        }
        finally
        {
            IsDisposed = true;
        }
    }

    private int ConsumeCommands(Span<byte> readBuffer)
    {
        int modifiedBufferLength = 0;

        for (int i = 0; i < readBuffer.Length; i++)
        {
            byte b = readBuffer[i];

            // Example: IAC WILL SuppressGoAhead followed by 'x' moves the state to IAC, then to
            // WILL, then handles the option and returns to 0, leaving only 'x' in the buffer. IAC
            // IAC keeps one IAC byte, and IAC followed by any other command drops both bytes.
            if (CurrentCommand is TelnetCommand.IAC)
            {
                // Read command following a IAC byte
                CurrentCommand = (TelnetCommand)b switch
                {
                    TelnetCommand.DO or TelnetCommand.DONT or TelnetCommand.WILL or TelnetCommand.WONT => (TelnetCommand)b,
                    _ => 0
                };

                // We received an IAC byte as-is instead of a command
                if ((TelnetCommand)b is TelnetCommand.IAC)
                    readBuffer[modifiedBufferLength++] = b;
            }
            else if (CurrentCommand != 0)
            {
                // Process command option byte
                TelnetOption option = (TelnetOption)b;
                bool modeChanged = UpdateAcknowledgedModes(CurrentCommand, option);

                if (modeChanged)
                    SendResponse(CurrentCommand, option);

                // The option byte ends the command whether or not a reply is due, so the bytes
                // after it are data again.
                CurrentCommand = 0;
            }
            else if ((TelnetCommand)b is TelnetCommand.IAC)
            {
                // Start of a command sequence
                CurrentCommand = TelnetCommand.IAC;
            }
            else
            {
                // Read regular data
                readBuffer[modifiedBufferLength++] = b;
            }
        }

        return modifiedBufferLength;
    }

    private void SendResponse(TelnetCommand command, TelnetOption option)
    {
        Span<byte> response = stackalloc byte[3];

        // WILL for BinaryTransmission or SuppressGoAhead is accepted with DO, and WILL for any
        // other option is refused with DONT. DO for those two options is accepted with WILL, and
        // other options get WONT. DONT and WONT map to 0 and get no reply.
        TelnetCommand responseCommand = command switch
        {
            TelnetCommand.WILL => option switch
            {
                TelnetOption.BinaryTransmission or TelnetOption.SuppressGoAhead => TelnetCommand.DO,
                _ => TelnetCommand.DONT
            },
            TelnetCommand.DO => option switch
            {
                TelnetOption.BinaryTransmission => TelnetCommand.WILL,
                TelnetOption.SuppressGoAhead => TelnetCommand.WILL,
                _ => TelnetCommand.WONT
            },
            _ => 0
        };

        if ((byte)responseCommand is 0)
            return;

        response[0] = (byte)TelnetCommand.IAC;
        response[1] = (byte)responseCommand;
        response[2] = (byte)option;

        Send(response);
    }

    private void Send(ReadOnlySpan<byte> buffer)
    {
        int index = 0;

        // Socket.Send may accept only part of the slice, so this loops until every byte has been
        // sent.
        while (index < buffer.Length)
            index += TcpClient.Client.Send(buffer[index..]);
    }

    private bool UpdateAcknowledgedModes(TelnetCommand command, TelnetOption option)
    {
        // Return true if the TelnetOption has the enough mode updates to send an acknowledge.

        if (AcknowledgedModes.TryGetValue(option, out TelnetMode? mode))
            return mode.Update(command);

        // The first request for an option always gets a reply, whatever Update returns.
        mode = new TelnetMode();
        mode.Update(command);
        AcknowledgedModes[option] = mode;

        return true;
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    #endregion
}
