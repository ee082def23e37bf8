namespace Gemstone.SELProtocol.Serial;

/// <summary>
/// Represents the values of AT Hayes modem responses.
/// </summary>
public static class ATHayesResultMessage
{
    /// <summary>
    /// Represents <see cref="ATHayesResultCode.OK"/>.
    /// </summary>
    public const string OK = "OK";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect"/>.
    /// </summary>
    public const string Connect = "CONNECT";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Ring"/>.
    /// </summary>
    public const string Ring = "RING";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.NoCarrier"/>.
    /// </summary>
    public const string NoCarrier = "NO CARRIER";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Error"/>.
    /// </summary>
    public const string Error = "ERROR";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect1200"/>.
    /// </summary>
    public const string Connect1200 = "CONNECT 1200";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.NoDialtone"/>.
    /// </summary>
    public const string NoDialtone = "NO DIALTONE";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Busy"/>.
    /// </summary>
    public const string Busy = "BUSY";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.NoAnswer"/>.
    /// </summary>
    public const string NoAnswer = "NO ANSWER";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect2400"/>.
    /// </summary>
    public const string Connect2400 = "CONNECT 2400";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect4800"/>.
    /// </summary>
    public const string Connect4800 = "CONNECT 4800";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect9600"/>.
    /// </summary>
    public const string Connect9600 = "CONNECT 9600";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect14400"/>.
    /// </summary>
    public const string Connect14400 = "CONNECT 14400";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect19200"/>.
    /// </summary>
    public const string Connect19200 = "CONNECT 19200";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect1200_75"/>.
    /// </summary>
    public const string Connect1200_75 = "CONNECT 1200/75";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect75_1200"/>.
    /// </summary>
    public const string Connect75_1200 = "CONNECT 75/1200";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect7200"/>.
    /// </summary>
    public const string Connect7200 = "CONNECT 7200";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect12000"/>.
    /// </summary>
    public const string Connect12000 = "CONNECT 12000";

    /// <summary>
    /// Represents <see cref="ATHayesResultCode.Connect38400"/>.
    /// </summary>
    public const string Connect38400 = "CONNECT 38400";

    /// <summary>
    /// Translates a given <paramref name="code"/> to its message.
    /// </summary>
    /// <param name="code">The <see cref="ATHayesResultCode"/> to translate.</param>
    /// <returns>The <see cref="ATHayesResultCode"/> message.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Unknown <see cref="ATHayesResultCode"/>.</exception>
    public static string GetMessage(ATHayesResultCode code)
    {
        if (!MessageLookup.TryGetValue(code, out string? result))
            throw new ArgumentOutOfRangeException(nameof(code));

        return result;
    }

    /// <summary>
    /// Translates a given <paramref name="message"/> to its code.
    /// </summary>
    /// <param name="message">The message to translate.</param>
    /// <returns>The <see cref="ATHayesResultCode"/>.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Unknown message.</exception>
    public static ATHayesResultCode GetCode(string message)
    {
        // The match is exact and case-sensitive: "CONNECT 9600" maps to Connect9600, while
        // "connect 9600" or "CONNECT 9600 " throws.
        if (!CodeLookup.TryGetValue(message, out ATHayesResultCode result))
            throw new ArgumentOutOfRangeException(nameof(message));

        return result;
    }

    /// <summary>
    /// Gets whether <paramref name="code"/> is a code describing the connection is established.
    /// </summary>
    /// <param name="code">the <see cref="ATHayesResultCode"/> to test.</param>
    /// <returns>If <paramref name="code"/> indicates an established connection response.</returns>
    public static bool IsConnectCode(ATHayesResultCode code) => code switch
    {
        ATHayesResultCode.Connect => true,
        ATHayesResultCode.Connect1200 => true,
        ATHayesResultCode.Connect2400 => true,
        ATHayesResultCode.Connect4800 => true,
        ATHayesResultCode.Connect9600 => true,
        ATHayesResultCode.Connect14400 => true,
        ATHayesResultCode.Connect19200 => true,
        ATHayesResultCode.Connect1200_75 => true,
        ATHayesResultCode.Connect75_1200 => true,
        ATHayesResultCode.Connect7200 => true,
        ATHayesResultCode.Connect12000 => true,
        ATHayesResultCode.Connect38400 => true,
        _ => false
    };

    /// <summary>
    /// Every code with a message must appear here once; CodeLookup is built by inverting this
    /// table, so two codes sharing a message would make the type initializer throw on the duplicate
    /// key.
    /// </summary>
    private static Dictionary<ATHayesResultCode, string> MessageLookup { get; } =
        new()
        {
            [ATHayesResultCode.OK] = OK,
            [ATHayesResultCode.Connect] = Connect,
            [ATHayesResultCode.Ring] = Ring,
            [ATHayesResultCode.NoCarrier] = NoCarrier,
            [ATHayesResultCode.Error] = Error,
            [ATHayesResultCode.Connect1200] = Connect1200,
            [ATHayesResultCode.NoDialtone] = NoDialtone,
            [ATHayesResultCode.Busy] = Busy,
            [ATHayesResultCode.NoAnswer] = NoAnswer,
            [ATHayesResultCode.Connect2400] = Connect2400,
            [ATHayesResultCode.Connect4800] = Connect4800,
            [ATHayesResultCode.Connect9600] = Connect9600,
            [ATHayesResultCode.Connect14400] = Connect14400,
            [ATHayesResultCode.Connect19200] = Connect19200,
            [ATHayesResultCode.Connect1200_75] = Connect1200_75,
            [ATHayesResultCode.Connect75_1200] = Connect75_1200,
            [ATHayesResultCode.Connect7200] = Connect7200,
            [ATHayesResultCode.Connect12000] = Connect12000,
            [ATHayesResultCode.Connect38400] = Connect38400
        };

    /// <summary>
    /// Must be declared after MessageLookup, because static initializers run in textual order and
    /// this one reads that table.
    /// </summary>
    private static Dictionary<string, ATHayesResultCode> CodeLookup { get; } =
        MessageLookup.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
}
