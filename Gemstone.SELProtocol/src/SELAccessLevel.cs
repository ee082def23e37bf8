namespace Gemstone.SELProtocol;

/// <summary>
/// Identifies a SEL access level.
/// </summary>
public enum SELAccessLevel
{
    /// <summary>
    /// Unknown or disconnected access level.
    /// </summary>
    None,

    /// <summary>
    /// ACCESS - Level 0.
    /// </summary>
    Level0,

    /// <summary>
    /// ACCESS - Level 1.
    /// </summary>
    Level1,

    /// <summary>
    /// ACCESS - Level B.
    /// </summary>
    LevelB,

    /// <summary>
    /// ACCESS - Level P.
    /// </summary>
    LevelP,

    /// <summary>
    /// ACCESS - Level A.
    /// </summary>
    LevelA,

    /// <summary>
    /// ACCESS - Level O.
    /// </summary>
    LevelO,

    /// <summary>
    /// ACCESS - Level 2.
    /// </summary>
    Level2,

    /// <summary>
    /// ACCESS - Level C.
    /// </summary>
    LevelC
}
