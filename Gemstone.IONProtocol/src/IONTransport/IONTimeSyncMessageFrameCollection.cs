namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// Represents a frame collection for time sync message-related IO operations.
/// </summary>
public class IONTimeSyncMessageFrameCollection : IONFrameCollection
{
    /// <summary>
    /// Creates a new <see cref="IONFrameCollection"/> instance derived from the specified time stamp.
    /// </summary>
    /// <param name="messageSource">32-bit connection source address.</param>
    /// <param name="messageDestination">32-bit connection destination address.</param>
    /// <param name="epochSeconds">Epoch seconds to encode into this frame collection.</param>
    public IONTimeSyncMessageFrameCollection(uint messageSource, uint messageDestination, uint epochSeconds)
    {
        // The time-set flag is set but the descriptor type is left at its default, and the getter
        // writes TimeSet only for a request-type descriptor.
        FrameControlType = IONFrameControlType.Data;
        NetworkLayer.MessageSource = messageSource;
        NetworkLayer.MessageDestination = messageDestination;
        NetworkLayer.MessageDescriptorTimeSet = IONMessageDescriptorTimeSet.Yes;
        NetworkLayer.ApplicationLayer = new IONTimeSyncMessage { EpochSeconds = epochSeconds };

        GenerateFrames();
    }
}
