using System;

namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// ION message types, the type byte of the network layer.
/// </summary>
public enum IONMessageType : byte
{
    /// <summary>A data stream message: a program, or the values that answer one.</summary>
    DataStream = 0x00,
    /// <summary>A time synchronization message.</summary>
    TimeSyncMessage = 0x11
}

/// <summary>
/// Bits of the network layer's message descriptor byte (chosen here). Requests and responses share
/// a position: <see cref="TimeSet"/> is written for requests, <see cref="Response"/> for responses.
/// </summary>
[Flags]
public enum IONMessageDescriptorFlags : byte
{
    /// <summary>Set for a response, clear for a request.</summary>
    Type = 0x01,
    /// <summary>The password size, see <see cref="IONMessageDescriptorPasswordSize"/>.</summary>
    PasswordSize = 0x06,
    /// <summary>A request that sets the device's time.</summary>
    TimeSet = 0x08,
    /// <summary>A response that the device sends for a request.</summary>
    Response = 0x08,
    /// <summary>A response whose program did not execute normally.</summary>
    Status = 0x10
}

/// <summary>
/// Whether a message is a request or a response.
/// </summary>
public enum IONMessageDescriptorType : byte
{
    Request = 0,
    Response = 1
}

/// <summary>
/// The size of the message password, in place within the descriptor's 0x06 bits.
/// </summary>
public enum IONMessageDescriptorPasswordSize : byte
{
    ZeroBytes = 0x00,
    TwoBytes = 0x02,
    EightBytes = 0x04
}

/// <summary>
/// Whether a request sets the device's time.
/// </summary>
public enum IONMessageDescriptorTimeSet : byte
{
    No = 0,
    Yes = 1
}

/// <summary>
/// Whether a response answers a request.
/// </summary>
public enum IONMessageDescriptorResponse : byte
{
    No = 0,
    Yes = 1
}

/// <summary>
/// The execution status a response reports.
/// </summary>
public enum IONMessageDescriptorStatus : byte
{
    Normal = 0,
    Abnormal = 1
}
