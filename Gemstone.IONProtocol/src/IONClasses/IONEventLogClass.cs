namespace Gemstone.IONProtocol.IONClasses;

/// <summary>
/// Represents the device's standard event log module.
/// </summary>
public class IONEventLogClass : IIONClass
{
    /// <inheritdoc />
    public IONMasterStation? Source { get; set; }

    /// <inheritdoc />
    public ushort Handle { get; set; }
}
