namespace Gemstone.IONProtocol.IONClasses;

/// <summary>
/// Defines an ION class: a module of the device, reached through a master station by its handle.
/// </summary>
public interface IIONClass
{
    /// <summary>
    /// Gets or sets the master station the class is reached through.
    /// </summary>
    IONMasterStation? Source { get; set; }

    /// <summary>
    /// Gets or sets the handle of the module.
    /// </summary>
    ushort Handle { get; set; }
}
