namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// Represents the frame that acknowledges a received data frame.
/// </summary>
public class IONAcknowledgmentMessageFrameCollection : IONFrameCollection
{
    /// <summary>
    /// Creates the acknowledgment of data frame <paramref name="frameNumber"/>.
    /// </summary>
    /// <param name="frameNumber">The number of the frame acknowledged.</param>
    public IONAcknowledgmentMessageFrameCollection(int frameNumber)
    {
        FrameControlType = IONFrameControlType.Acknowledgment;
        Frames = [CreateFrame(FrameControlType, false, frameNumber, 1, [])];
    }
}
