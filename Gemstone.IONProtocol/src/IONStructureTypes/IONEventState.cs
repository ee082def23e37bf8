namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// States of an <see cref="IONEvent"/> (values chosen here).
/// </summary>
public enum IONEventState : uint
{
    Inactive = 0,
    Active = 1,
    Acknowledged = 2,
    Cleared = 3
}

/// <summary>
/// Codes of an <see cref="IONException"/> (values chosen here).
/// </summary>
public enum IONExceptionCode : uint
{
    None = 0,
    InvalidHandle = 1,
    InvalidMethod = 2,
    InvalidParameter = 3,
    AccessDenied = 4
}
