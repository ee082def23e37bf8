using Gemstone.Conversion;

namespace Gemstone.SELProtocol;

/// <summary>
/// Defines known SEL-specific response hints that can be used to help determine the type of response received.
/// </summary>
public enum SELProtocolHint
{
    /// <summary>
    /// No known hint associated with response text.
    /// </summary>
    None,

    /// <summary>
    /// Response text has file transfer hint.
    /// </summary>
    FileTransfer,

    /// <summary>
    /// Response text has password prompt hint.
    /// </summary>
    PasswordPrompt,

    /// <summary>
    /// Response text has invalid password hint.
    /// </summary>
    InvalidPassword
}

public static class SELResponse
{
    /// <summary>
    /// These are exact response texts from the device, so they must not be reworded; matching
    /// depends on the literal characters.
    /// </summary>
    public const string PasswordPrompt = "Password: ?";
    public const string InvalidCommand = "Invalid Command";
    public const string InvalidParameter = "Invalid Parameter";
    public const string InsufficientParameters = "Insufficient Parameters";
    public const string InvalidAccessLevel = "Invalid Access Level";
    public const string InvalidPassword = "Invalid Password";
    public const string StartFileTransfer = "#000 Ready to send file";
    public const string EndFileTransfer = "#001 Transfer Complete";
    public const string AbortFileTransfer = "#200 - Transfer Aborted - Transmission error";
    public const string RejectFileTransfer = "#300 Transfer Rejected - File specified does not exist";
    /// <summary>
    /// The port number appears as "x" in this text, so a response naming a real port differs at
    /// that character and will not equal it exactly.
    /// </summary>
    public const string PortBlockedByNoconn = "Unable to connect, Port x blocked by NOCONN bit.";
}
