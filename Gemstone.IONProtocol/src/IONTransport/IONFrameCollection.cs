using System;
using System.Collections.Generic;
using System.Linq;
using static Gemstone.IONProtocol.IONCommon;

namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// Frame control types (values chosen here).
/// </summary>
public enum IONFrameControlType : byte
{
    /// <summary>A frame carrying part or all of a message.</summary>
    Data = 0x01,
    /// <summary>A frame acknowledging a received data frame.</summary>
    Acknowledgment = 0x02
}

/// <summary>
/// Represents the data-link frames that carry one message, its <see cref="NetworkLayer"/>.
/// </summary>
/// <remarks>
/// The frame layout is chosen here:
/// <list type="bullet">
/// <item>sync: the two bytes of <see cref="SyncBytes"/>;</item>
/// <item>control type: 1 byte, <see cref="IONFrameControlType"/>;</item>
/// <item>flags: 1 byte, bit 0 set when the frame asks for an acknowledgment;</item>
/// <item>frame number, from 0, and frame count: 1 byte each;</item>
/// <item>payload length: 2 bytes, big-endian, at most <see cref="MaxPayloadLength"/>;</item>
/// <item>the payload;</item>
/// <item>checksum: 2 bytes, big-endian, the sum of the bytes from the control type to the end of the payload.</item>
/// </list>
/// A message longer than one payload is split across frames, each but the last asking for an
/// acknowledgment, which is a frame of its own control type carrying the number of the frame it
/// acknowledges and no payload.
/// </remarks>
public abstract class IONFrameCollection
{
    /// <summary>
    /// Defines the bytes every frame starts with.
    /// </summary>
    public static readonly byte[] SyncBytes = [0xA5, 0x5A];

    /// <summary>
    /// Defines the length of a frame header, sync bytes included.
    /// </summary>
    public const int HeaderLength = 8;

    /// <summary>
    /// Defines the length of a frame checksum.
    /// </summary>
    public const int ChecksumLength = 2;

    /// <summary>
    /// Defines the largest payload of one frame.
    /// </summary>
    public const int MaxPayloadLength = 240;

    /// <summary>
    /// Defines the flag bit of a frame that asks for an acknowledgment.
    /// </summary>
    public const byte AcknowledgmentRequested = 0x01;

    /// <summary>
    /// Gets or sets the control type of the frames.
    /// </summary>
    public IONFrameControlType FrameControlType { get; set; }

    /// <summary>
    /// Gets the network layer the frames carry.
    /// </summary>
    public IONNetworkLayer NetworkLayer { get; } = new();

    /// <summary>
    /// Gets the frames, as generated last.
    /// </summary>
    public IReadOnlyList<byte[]> Frames { get; protected set; } = [];

    /// <summary>
    /// Gets all the frames, one after another.
    /// </summary>
    public byte[] BinaryImage => [.. Frames.SelectMany(frame => frame)];

    /// <summary>
    /// Generates the frames from the network layer as it stands.
    /// </summary>
    protected void GenerateFrames()
    {
        byte[] message = new byte[NetworkLayer.BinaryLength];
        NetworkLayer.GenerateBinaryImage(message, 0);

        int frameCount = Math.Max(1, (message.Length + MaxPayloadLength - 1) / MaxPayloadLength);

        Frames = Enumerable.Range(0, frameCount)
            .Select(frameNumber => CreateFrame(FrameControlType, frameNumber < frameCount - 1, frameNumber, frameCount,
                message.AsSpan(frameNumber * MaxPayloadLength, Math.Min(MaxPayloadLength, message.Length - frameNumber * MaxPayloadLength))))
            .ToArray();
    }

    /// <summary>
    /// Creates one frame.
    /// </summary>
    protected static byte[] CreateFrame(IONFrameControlType controlType, bool acknowledgmentRequested, int frameNumber, int frameCount, ReadOnlySpan<byte> payload)
    {
        byte[] frame = new byte[HeaderLength + payload.Length + ChecksumLength];
        int index = SyncBytes.Length;

        SyncBytes.CopyTo(frame, 0);
        frame[index++] = (byte)controlType;
        frame[index++] = acknowledgmentRequested ? AcknowledgmentRequested : (byte)0;
        frame[index++] = (byte)frameNumber;
        frame[index++] = (byte)frameCount;
        CopyBytes((ushort)payload.Length, frame, ref index, true);
        payload.CopyTo(frame.AsSpan(index));
        index += payload.Length;
        CopyBytes(Checksum(frame.AsSpan(SyncBytes.Length, index - SyncBytes.Length)), frame, ref index, true);

        return frame;
    }

    /// <summary>
    /// Computes the checksum of the bytes from a frame's control type to the end of its payload.
    /// </summary>
    internal static ushort Checksum(ReadOnlySpan<byte> bytes)
    {
        ushort sum = 0;

        foreach (byte b in bytes)
            sum += b;

        return sum;
    }
}
