namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents the ION log record structure type.
/// </summary>
public class IONLogRecord : IONStructureTypeBase
{
    /// <summary>
    /// Gets/sets the log position.
    /// </summary>
    [IONStructureProperty(1)]
    public IONUInt LogPosition { get; set; }

    /// <summary>
    /// Gets/sets the timestamp.
    /// </summary>
    [IONStructureProperty(2)]
    public IONTime? Timestamp { get; set; }

    /// <summary>
    /// Gets/sets the log value.
    /// </summary>
    [IONStructureProperty(3)]
    public IIONStructureType? LogValue { get; set; }

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.LogRecord;
}
