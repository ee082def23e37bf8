namespace Gemstone.SELProtocol.TELNET;

/// <summary>
/// Represents the negotiation state of one telnet option, as the peer last asked for it.
/// </summary>
/// <remarks>
/// Following RFC 854 and RFC 1143, a request is acknowledged only when it changes the option's
/// state, so that a repeated request does not start a negotiation loop.
/// </remarks>
public sealed class TelnetMode
{
    #region [ Properties ]

    /// <summary>
    /// Gets the last of WILL or WONT received: whether the peer performs the option.
    /// </summary>
    private TelnetCommand? PeerState { get; set; }

    /// <summary>
    /// Gets the last of DO or DONT received: whether the peer asks us to perform the option.
    /// </summary>
    private TelnetCommand? LocalState { get; set; }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Records a received DO, DONT, WILL or WONT.
    /// </summary>
    /// <param name="command">The received command.</param>
    /// <returns><c>true</c> when the command changed the option's state, so an acknowledgement is due.</returns>
    public bool Update(TelnetCommand command)
    {
        TelnetCommand? previous;

        switch (command)
        {
            case TelnetCommand.WILL or TelnetCommand.WONT:
                previous = PeerState;
                PeerState = command;
                break;
            case TelnetCommand.DO or TelnetCommand.DONT:
                previous = LocalState;
                LocalState = command;
                break;
            default:
                return false;
        }

        return previous != command;
    }

    #endregion
}
