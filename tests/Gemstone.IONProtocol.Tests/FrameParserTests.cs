/*
 * Feeds byte images built by the frame collection types into one frame parser through Write, and
 * records what its events report so each test can check messages, acknowledgments, discarded bytes
 * and parsing exceptions. The parser is wired and started in the constructor. xUnit builds a fresh
 * instance for each test, so the lists always start empty. The last test checks the exact bytes of
 * a one-frame image rather than parsing it.
 */
using Gemstone.IONProtocol.IONTransport;

namespace Gemstone.IONProtocol.Tests;

/// <summary>
/// The frame parser's rules, and the frames of a time-sync message.
/// </summary>
public class FrameParserTests
{
    private readonly IONFrameParser m_parser = new();
    private readonly List<IIONApplicationLayer> m_messages = [];
    private readonly List<int> m_acknowledged = [];
    private readonly List<int> m_discarded = [];
    private readonly List<Exception> m_exceptions = [];

    public FrameParserTests()
    {
        m_parser.ReceivedApplicationLayerMessage += (_, e) => m_messages.Add(e.Argument);
        // Stores the frame count of each acknowledgment raised, so the list's length is the number
        // of acknowledgments.
        m_parser.SendAcknowledgment += (_, e) => m_acknowledged.Add(e.Argument.Frames.Count);
        m_parser.DataDiscarded += (_, e) => m_discarded.Add(e.Argument.Length);
        m_parser.ParsingException += (_, e) => m_exceptions.Add(e.Argument);
        m_parser.Start();
    }

    /// <summary>
    /// A program long enough to take three frames.
    /// </summary>
    private static byte[] LongMessage() =>
        new IONProgramFrameCollection(32000, 0x8000FFFF, [.. Enumerable.Range(0, 120).Select(i => new IONStatement { Handle = (ushort)i, Method = IONMethod.Read })], 0).BinaryImage;

    [Fact]
    public void JoinsAMessageSplitAcrossFramesAndChunksAndAcknowledgesItsFrames()
    {
        byte[] frames = LongMessage();

        // Writes seven bytes at a time so frames break across calls, and the last write takes the
        // remainder: a 23-byte image would go as 7, 7, 7 and 2.
        for (int offset = 0; offset < frames.Length; offset += 7)
            m_parser.Write(frames, offset, Math.Min(7, frames.Length - offset));

        IONDataStreamMessage message = Assert.IsType<IONDataStreamMessage>(Assert.Single(m_messages));
        Assert.Equal(120, Assert.IsType<IONProgram>(message.DataStream!.KeyData).Count);
        Assert.Equal(2, m_acknowledged.Count);
        Assert.Empty(m_exceptions);
    }

    [Fact]
    public void DiscardsGarbageAndReportsIt()
    {
        byte[] frame = new IONTimeSyncMessageFrameCollection(1, 2, 3).BinaryImage;

        // Four stray bytes come first, and the last of them equals the first sync byte, so the
        // parser must also skip a false start.
        m_parser.Write([0x00, 0x00, 0x13, 0xA5, .. frame], 0, frame.Length + 4);

        Assert.IsType<IONTimeSyncMessage>(Assert.Single(m_messages));
        // The lengths are summed because the skipped bytes may be reported over several events.
        Assert.Equal(4, m_discarded.Sum());
    }

    [Fact]
    public void ACorruptFrameRaisesAParsingException()
    {
        byte[] frames = LongMessage();
        // Flips one bit inside the first frame so that its checksum no longer matches.
        frames[20] ^= 0x01;

        m_parser.Write(frames, 0, frames.Length);

        Assert.Empty(m_messages);
        Assert.StartsWith("Frame checksum mismatch", m_exceptions[0].Message);
    }

    [Fact]
    public void ATimeSyncFrameCollectionIsOneFrameOfATimeSetRequest()
    {
        byte[] image = new IONTimeSyncMessageFrameCollection(32000, 0x8000FFFF, 0x5F000000).BinaryImage;

        byte[] networkLayer = [0x00, 0x13, 0x00, 0x00, 0x08, 0x80, 0x00, 0x7D, 0x00, 0x80, 0x00, 0xFF, 0xFF, 0x01, 0x11, 0x5F, 0x00, 0x00, 0x00];
        // The checksum is the 16-bit sum of the six header bytes after the sync pair plus every
        // network-layer byte, and it is sent high byte first.
        ushort checksum = (ushort)(0x01 + 0x00 + 0x00 + 0x01 + 0x00 + 0x13 + networkLayer.Sum(b => b));

        Assert.Equal([0xA5, 0x5A, 0x01, 0x00, 0x00, 0x01, 0x00, 0x13, .. networkLayer, (byte)(checksum >> 8), (byte)checksum], image);
    }
}
