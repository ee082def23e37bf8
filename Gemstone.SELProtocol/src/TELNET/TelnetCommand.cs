namespace Gemstone.SELProtocol.TELNET;

/// <summary>
/// Specifies values with special meaning in the Telnet protocol.
/// Constants are defined in https://tools.ietf.org/html/rfc854
/// </summary>
public enum TelnetCommand : byte
{
    /// <summary>
    /// Subnegotiation End
    /// </summary>
    SE = 240,

    /// <summary>
    /// No operation.
    /// </summary>
    NOP = 241,

    /// <summary>
    /// Data Stream Portion of a Synch.
    /// This should always be accompanied
    /// by a TCP Urgent notification.
    /// </summary>
    DataMark = 242,

    /// <summary>
    /// NVT character BRK.
    /// </summary>
    Break = 243,

    /// <summary>
    /// The function IP.
    /// </summary>
    InterruptProcess = 244,

    /// <summary>
    /// The function AO.
    /// </summary>
    AbortOutput = 245,

    /// <summary>
    /// The function AYT.
    /// </summary>
    AreYouThere = 246,

    /// <summary>
    /// The function EC.
    /// </summary>
    EraseCharacter = 247,

    /// <summary>
    /// The function EL.
    /// </summary>
    EraseLine = 248,

    /// <summary>
    /// The go-ahead signal (GA) used in half-duplex mode.
    /// </summary>
    GoAhead = 249,

    /// <summary>
    /// Subnegotiation Begin.
    /// </summary>
    SB = 250,

    /// <summary>
    /// Start positive response option offer.
    /// </summary>
    WILL = 251,

    /// <summary>
    /// End positive response option offer.
    /// </summary>
    WONT = 252,

    /// <summary>
    /// Start positive request option offer.
    /// </summary>
    DO = 253,

    /// <summary>
    /// End positive request option offer.
    /// </summary>
    DONT = 254,

    /// <summary>
    /// The data byte 255.
    /// </summary>
    IAC = 255
}
