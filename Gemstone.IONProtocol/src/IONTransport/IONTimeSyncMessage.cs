using System;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;
using Gemstone.IONProtocol.IONStructureTypes;

namespace Gemstone.IONProtocol.IONTransport;

/// <summary>
/// Represents the ION time sync message application layer.
/// </summary>
public class IONTimeSyncMessage :
    IIONApplicationLayer,
    IIONBinaryImage,
    ISupportBinaryImage
{
    /// <summary>
    /// Gets the ION message type associated with this <see cref="IIONApplicationLayer"/> instance.
    /// </summary>
    public IONMessageType MessageType => IONMessageType.TimeSyncMessage;

    #region [ Members ]

    /// <summary>
    /// Gets a reference to the <see cref="IONNetworkLayer"/>.
    /// </summary>
    public IONNetworkLayer? NetworkLayer { get; private set; }

    /// <summary>
    /// The explicit implementation lets the interface set the back-reference while the public
    /// property stays read-only, and it rejects null.
    /// </summary>
    IONNetworkLayer? IIONApplicationLayer.NetworkLayer
    {
        get => NetworkLayer;
        set => NetworkLayer = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Gets/sets the Epoch time in seconds.
    /// </summary>
    public uint EpochSeconds { get; set; }

    #endregion

    #region [ IIONBinaryImage Implementation ]

    /// <summary>
    /// Gets the binary length of the ION protocol instance.
    /// </summary>
    public int BinaryLength => 4;

    /// <summary>
    /// Generates the binary image of the ION protocol instance.
    /// </summary>
    /// <param name="buffer">Target buffer for generated binary image.</param>
    /// <param name="startIndex">0-based starting index in the <paramref name="buffer"/> to start writing data.</param>
    /// <returns>The number of bytes used during generation of binary image.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> exceeds bounds of <paramref name="buffer"/>.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int bodyLength = BinaryLength;

        buffer.ValidateParameters(startIndex, bodyLength);

        // Epoch seconds are always written big-endian as 4 bytes, for example 0x5F000000 gives 5F
        // 00 00 00.
        Buffer.BlockCopy(BigEndian.GetBytes(EpochSeconds), 0, buffer, startIndex, bodyLength);

        return bodyLength;
    }

    /// <summary>
    /// Parses the binary image of the ION protocol instance.
    /// </summary>
    /// <param name="buffer">Buffer that contains binary image to parse.</param>
    /// <param name="startIndex">0-based starting index of binary image in the <paramref name="buffer"/> to parse.</param>
    /// <param name="length">Length of data available for parsing.</param>
    /// <returns>The number of bytes used during parsing.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> exceeds bounds of <paramref name="buffer"/>.</exception>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // Only 4 bytes are read, whatever the length passed in, and the call reports 4 bytes
        // consumed.
        EpochSeconds = BigEndian.ToUInt32(buffer, startIndex);

        return BinaryLength;
    }

    #endregion
}
