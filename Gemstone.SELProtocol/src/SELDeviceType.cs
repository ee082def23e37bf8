namespace Gemstone.SELProtocol;

/// <summary>
/// Identifies a SEL device type.
/// </summary>
public enum SELDeviceType
{
    /// <summary>
    /// Unknown device type.
    /// </summary>
    None,

    /// <summary>
    /// SEL-3555 RTAC or SEL-3505 Gateway.
    /// </summary>
    Gateway,

    /// <summary>
    /// Any other SEL device type.
    /// </summary>
    Other
}
