using System;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;
using Gemstone.IONProtocol.IONTransport;
using static Gemstone.IONProtocol.IONCommon;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents the ION data stream message application layer: a 2-byte big-endian data stream
/// length, then the data stream.
/// </summary>
public class IONDataStreamMessage :
    IIONApplicationLayer,
    IIONBinaryImage,
    ISupportBinaryImage
{
    /// <summary>
    /// Execution status of the program a response answers.
    /// </summary>
    public enum IONMessageStatusType : byte
    {
        NormalExecution = 0,
        AbnormalExecution = 1
    }

    /// <summary>
    /// Gets the ION message type associated with this <see cref="IIONApplicationLayer"/> instance.
    /// </summary>
    public IONMessageType MessageType => IONMessageType.DataStream;

    /// <summary>
    /// Gets a reference to the <see cref="IONNetworkLayer"/>.
    /// </summary>
    public IONNetworkLayer? NetworkLayer { get; private set; }

    IONNetworkLayer? IIONApplicationLayer.NetworkLayer
    {
        get => NetworkLayer;
        set => NetworkLayer = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Gets or sets the data stream.
    /// </summary>
    public IONDataStream? DataStream { get; set; }

    /// <summary>
    /// Gets the length of the data stream in bytes, as sent before it.
    /// </summary>
    public ushort DataStreamLength => (ushort)(DataStream?.BinaryLength ?? 0);

    /// <summary>
    /// Gets whether the message is a response, from its network layer.
    /// </summary>
    public bool IsResponseMessage => NetworkLayer?.MessageDescriptorType == IONMessageDescriptorType.Response;

    /// <summary>
    /// Gets the execution status of the program the response answers, from its network layer.
    /// </summary>
    public IONMessageStatusType MessageStatus => (IONMessageStatusType)(NetworkLayer?.MessageDescriptorStatus ?? IONMessageDescriptorStatus.Normal);

    /// <inheritdoc />
    public int BinaryLength => 2 + DataStreamLength;

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int index = startIndex;
        ushort dataStreamLength = DataStreamLength;

        buffer.ValidateParameters(startIndex, 2 + dataStreamLength);

        CopyBytes(dataStreamLength, buffer, ref index, true);

        if (DataStream is not null)
            index += DataStream.GenerateBinaryImage(buffer, index);

        return index - startIndex;
    }

    /// <inheritdoc />
    /// <remarks>
    /// The stream's own <see cref="IONDataStream.DataStreamLength"/>, which a program needs to
    /// parse, is what follows its key flags byte.
    /// </remarks>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        int index = startIndex;

        buffer.ValidateParameters(startIndex, length);

        ushort dataStreamLength = ParseUInt16(buffer, ref index, true);

        if (dataStreamLength > length - 2)
            throw new InvalidOperationException($"{nameof(IONDataStreamMessage)} data stream length {dataStreamLength} exceeds the {length - 2} bytes available");

        DataStream = null;

        if (dataStreamLength == 0)
            return index - startIndex;

        DataStream = new IONDataStream { DataStreamLength = (ushort)(dataStreamLength - IONDataStream.FixedSize) };
        index += DataStream.ParseBinaryImage(buffer, index, dataStreamLength);

        return index - startIndex;
    }
}
