namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// Represents a frame collection for program-related IO operations.
/// </summary>
public class IONProgramFrameCollection : IONFrameCollection
{
    /// <summary>
    /// Creates a new <see cref="IONFrameCollection"/> instance derived from the specified <paramref name="program"/>.
    /// </summary>
    /// <param name="messageSource">32-bit connection source address.</param>
    /// <param name="messageDestination">32-bit connection destination address.</param>
    /// <param name="program">Program request as an IONProgram element to be serialized into a frame collection.</param>
    /// <param name="password">Message password to send.</param>
    public IONProgramFrameCollection(uint messageSource, uint messageDestination, IONProgram program, ulong password)
    {
        // Addresses and the descriptor type are set before the frames are generated, because
        // GenerateFrames serializes the network layer as it stands at that moment.
        FrameControlType = IONFrameControlType.Data;
        NetworkLayer.MessageSource = messageSource;
        NetworkLayer.MessageDestination = messageDestination;
        NetworkLayer.MessageDescriptorType = IONMessageDescriptorType.Request;
        NetworkLayer.MessageID = program.MessageID;
        // Sets both the password size flag and the password bytes, so it replaces any earlier
        // password state.
        NetworkLayer.SetMessagePassword(password);
        NetworkLayer.ApplicationLayer = new IONDataStreamMessage { DataStream = new IONDataStream { KeyData = program } };

        GenerateFrames();
    }
}
