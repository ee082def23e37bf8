using System.Text;
using System.Text.RegularExpressions;

namespace Gemstone.SELProtocol;

/// <summary>
/// Represents a logged-in ASCII connection to a SEL device, possibly through transparent
/// connections of other devices; built by <see cref="ISELConnectionBuilder.Build"/>.
/// </summary>
public sealed class SELConnection : IDisposable
{
    #region [ Members ]

    // Nested Types
    internal sealed record TransparentHop(string TerminationString, TimeSpan IdleTimeBefore, TimeSpan IdleTimeAfter);

    // Constants

    /// <summary>
    /// A device that is being woken gets this many carriage returns before the connection gives up.
    /// </summary>
    private const int WakeAttempts = 3;

    /// <summary>
    /// Quiet time after a prompt that tells it is the end of the reply, not a part of it.
    /// </summary>
    private static readonly TimeSpan s_quietTime = TimeSpan.FromMilliseconds(50);

    // Access level commands, in the order of SELAccessLevel.
    private static readonly Dictionary<SELAccessLevel, string> s_accessCommands = new()
    {
        [SELAccessLevel.Level1] = "ACC",
        [SELAccessLevel.LevelB] = "BAC",
        [SELAccessLevel.LevelP] = "PAC",
        [SELAccessLevel.LevelA] = "AAC",
        [SELAccessLevel.LevelO] = "OAC",
        [SELAccessLevel.Level2] = "2AC",
        [SELAccessLevel.LevelC] = "CAL"
    };

    private static readonly Dictionary<string, SELAccessLevel> s_prompts = new()
    {
        ["="] = SELAccessLevel.Level0,
        ["=>"] = SELAccessLevel.Level1,
        ["=>>"] = SELAccessLevel.Level2,
        ["==>"] = SELAccessLevel.LevelB,
        ["==>>"] = SELAccessLevel.LevelC,
        ["P=>"] = SELAccessLevel.LevelP,
        ["A=>"] = SELAccessLevel.LevelA,
        ["O=>"] = SELAccessLevel.LevelO
    };

    private static readonly HashSet<string> s_errorResponses =
    [
        SELResponse.InvalidCommand,
        SELResponse.InvalidParameter,
        SELResponse.InsufficientParameters,
        SELResponse.InvalidAccessLevel,
        SELResponse.InvalidPassword
    ];

    private static readonly Regex s_portBlocked = new($"^{Regex.Escape(SELResponse.PortBlockedByNoconn).Replace("x", @"\S+")}$");

    #endregion

    #region [ Constructors ]

    internal SELConnection(ITransportLayer transport, TimeSpan timeout)
    {
        Transport = transport;
        Timeout = timeout;
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets the access level of the device, from its last prompt.
    /// </summary>
    public SELAccessLevel AccessLevel { get; private set; }

    private ITransportLayer Transport { get; }

    private TimeSpan Timeout { get; }

    private Stack<TransparentHop> Hops { get; } = new();

    private bool IsDisposed { get; set; }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Sends a command to the device and gives its response.
    /// </summary>
    /// <param name="command">The command, without line ending.</param>
    /// <returns>The response text between the command's echo and the prompt.</returns>
    /// <exception cref="SELException">The device answered with one of its error texts.</exception>
    /// <exception cref="TimeoutException">No prompt came back in time.</exception>
    public string SendCommand(string command)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);

        Write($"{command}\r");

        return ThrowIfError(GetResponse(ReadUntilPrompt(), command));
    }

    /// <summary>
    /// Closes the transparent connections, innermost first, with their termination strings, then the transport.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed)
            return;

        try
        {
            while (Hops.TryPop(out TransparentHop? hop))
            {
                Thread.Sleep(hop.IdleTimeBefore);
                Write(hop.TerminationString);
                Thread.Sleep(hop.IdleTimeAfter);
            }
        }
        finally
        {
            IsDisposed = true;
            Transport.Dispose();
        }
    }

    /// <summary>
    /// Sends carriage returns until the device answers with a prompt.
    /// </summary>
    /// <returns>All text received up to the prompt.</returns>
    internal string Wake()
    {
        for (int attempt = 1; ; attempt++)
        {
            Write("\r");

            try
            {
                return ReadUntilPrompt();
            }
            catch (TimeoutException) when (attempt < WakeAttempts)
            {
            }
        }
    }

    /// <summary>
    /// Enters each password through its level's access command, in <see cref="SELAccessLevel"/> order.
    /// </summary>
    /// <exception cref="SELException">A password is invalid, or its level can't be reached.</exception>
    internal void LogIn(IReadOnlyDictionary<SELAccessLevel, string> passwords)
    {
        foreach ((SELAccessLevel level, string command) in s_accessCommands)
        {
            if (!passwords.TryGetValue(level, out string? password))
                continue;

            Write($"{command}\r");

            string reply = ReadUntil(text => HasPrompt(text) || DetectHint(GetResponse(text, command)) is SELProtocolHint.PasswordPrompt);

            if (!HasPrompt(reply))
            {
                Write($"{password}\r");
                reply = ReadUntilPrompt();

                if (DetectHint(reply) is SELProtocolHint.InvalidPassword)
                    throw new SELException(SELResponse.InvalidPassword);
            }
            else
            {
                ThrowIfError(GetResponse(reply, command));
            }
        }
    }

    /// <summary>
    /// Opens a transparent connection to another device with the PORT command and wakes that device.
    /// </summary>
    /// <exception cref="SELException">The port is refused.</exception>
    internal void OpenTransparentConnection(string deviceID, TransparentHop hop)
    {
        string command = $"PORT {deviceID}";

        // A refusal comes back from this device, on the first line after the echo (the wake's
        // carriage return may bring this device's prompt again); otherwise the carriage returns
        // wake the remote one.
        Write($"{command}\r");
        ThrowIfError(GetResponse(Wake(), command).Split('\n')[0].TrimEnd('\r'));

        Hops.Push(hop);
    }

    private void Write(string text) =>
        Transport.Write(Encoding.ASCII.GetBytes(text));

    private string ReadUntilPrompt() =>
        ReadUntil(HasPrompt);

    /// <summary>
    /// Reads until the text received is complete, then for as long as more comes without a pause.
    /// </summary>
    private string ReadUntil(Func<string, bool> isComplete)
    {
        StringBuilder text = new();
        byte[] buffer = new byte[4096];

        while (true)
        {
            bool complete = isComplete(text.ToString());
            int count = Transport.Read(buffer, complete ? s_quietTime : Timeout);

            if (count == ITransportLayer.Timeout)
            {
                if (complete)
                    break;

                throw new TimeoutException($"No response from the device within {Timeout.TotalSeconds:N1} seconds");
            }

            if (count == ITransportLayer.EndOfStream)
                throw new IOException("Connection to the device was lost");

            text.Append(Encoding.ASCII.GetString(buffer, 0, count));
        }

        string reply = text.ToString();

        if (GetPrompt(reply) is { } prompt)
            AccessLevel = s_prompts[prompt];

        return reply;
    }

    private static bool HasPrompt(string text) =>
        GetPrompt(text) is not null;

    /// <summary>
    /// Gives the prompt that ends the text, alone on its line, or null.
    /// </summary>
    private static string? GetPrompt(string text)
    {
        string lastLine = text[(text.LastIndexOfAny(['\r', '\n']) + 1)..];
        return s_prompts.ContainsKey(lastLine) ? lastLine : null;
    }

    /// <summary>
    /// Gives the text between the command's echo and the prompt.
    /// </summary>
    private static string GetResponse(string reply, string command)
    {
        int echo = reply.IndexOf(command, StringComparison.Ordinal);
        int start = echo < 0 ? 0 : reply.IndexOf('\n', echo) is var lineEnd and >= 0 ? lineEnd + 1 : reply.Length;
        int end = HasPrompt(reply) ? reply.LastIndexOfAny(['\r', '\n']) + 1 : reply.Length;

        return reply[start..Math.Max(start, end)].Trim('\r', '\n');
    }

    private static SELProtocolHint DetectHint(string text)
    {
        // A fresh detector per reply, so a partial match at the end of one reply doesn't carry into
        // the next.
        SELHintDetector detector = new();

        foreach (char c in text)
        {
            SELProtocolHint hint = detector.CheckForHint(c);

            if (hint is not SELProtocolHint.None)
                return hint;
        }

        return SELProtocolHint.None;
    }

    private static string ThrowIfError(string response)
    {
        if (s_errorResponses.Contains(response) || s_portBlocked.IsMatch(response))
            throw new SELException(response);

        return response;
    }

    #endregion
}
