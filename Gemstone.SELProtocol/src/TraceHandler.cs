namespace Gemstone.SELProtocol;

/// <summary>
/// Handles bytes traced from a connection.
/// </summary>
/// <param name="bytes">The traced bytes.</param>
public delegate void TraceHandler(ReadOnlySpan<byte> bytes);
