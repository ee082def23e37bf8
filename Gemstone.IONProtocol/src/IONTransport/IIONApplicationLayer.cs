namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// Defines the application layer of an ION message, carried by an <see cref="IONNetworkLayer"/>.
/// </summary>
public interface IIONApplicationLayer : IIONBinaryImage
{
    /// <summary>
    /// Gets the message type, sent in the network layer.
    /// </summary>
    IONMessageType MessageType { get; }

    /// <summary>
    /// Gets or sets the network layer that carries this application layer.
    /// </summary>
    IONNetworkLayer? NetworkLayer { get; set; }
}
