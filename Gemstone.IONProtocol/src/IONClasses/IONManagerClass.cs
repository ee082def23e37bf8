namespace Gemstone.IONProtocol.IONClasses;

/// <summary>
/// Represents a manager module, which manages the modules of one <see cref="IONClassType"/>.
/// </summary>
public class IONManagerClass : IIONClass
{
    /// <inheritdoc />
    public IONMasterStation? Source { get; set; }

    /// <inheritdoc />
    public ushort Handle { get; set; }
}
