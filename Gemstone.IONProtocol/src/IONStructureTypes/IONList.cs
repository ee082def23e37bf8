using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents the ION list structure type.
/// </summary>
public class IONList :
    IONArrayBase<IIONValue>,
    IIONStructureType,
    IIONValue,
    IIONBinaryImage,
    ISupportBinaryImage
{
    /// <summary>
    /// ION List fixed body size (1 bytes).
    /// </summary>
    public const ushort FixedBodySize = 1;

    #region [ Constructors ]

    /// <summary>
    /// Creates a new array of a given length.
    /// </summary>
    /// <param name="length">Length of the array to create.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="length"/> cannot be less than zero.</exception>
    public IONList(int length) : base(length)
    {
        // Wraps each element in its own data stream when the list is built; later element changes
        // are picked up when DataStreamBodyLength is read.
        DataStreamValues = GetDataStreamValues();
    }

    /// <summary>
    /// Creates a new array with the elements in <paramref name="value"/>.
    /// </summary>
    /// <param name="value">Value to create the array with.</param>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> cannot be <c>null</c>.</exception>
    public IONList(IReadOnlyList<IIONValue> value) : base(value)
    {
        DataStreamValues = GetDataStreamValues();
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets the array of data streams represented by this list.
    /// </summary>
    public IONDataStream[] DataStreamValues { get; private set; }

    private IONDataStream[] GetDataStreamValues() =>
        this.Select(value => new IONDataStream { KeyData = value }).ToArray();

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public IONStructureType Type => IONStructureType.List;

    /// <summary>
    /// Gets the <see cref="IONType"/>.
    /// </summary>
    protected override IONType GetIONType() => IONType.Structure;

    #endregion

    /// <summary>
    /// Gets the length of the data stream body excluding the number of bytes needed to express the length of the body itself in the ION fashion.
    /// </summary>
    /// <remarks>
    /// This property will update data stream values as needed that represent list items when fetching this computed value.
    /// </remarks>
    public int DataStreamBodyLength
    {
        get
        {
            // Every element is copied back into its wrapper before measuring, so the length and
            // the generated image reflect the current elements. This assumes DataStreamValues has
            // at least Length entries.
            for (int i = 0; i < Length; i++)
                DataStreamValues[i].KeyData = this[i];

            return ComputedBodyLength;
        }
    }

    /// <summary>
    /// Gets/sets whether this list should be encoded using an implicit encoding where the end-of-stream marker (0xF9) is omitted.
    /// </summary>
    public bool UseImplicitEncoding { get; set; }

    /// <summary>
    /// Gets the length of the ION list and all its items.
    /// </summary>
    protected override int BodyLength => DataStreamBodyLength;

    /// <summary>
    /// For example, two items of 5 bytes each give 11 bytes with the 0xF9 end marker, or 10 with
    /// implicit encoding.
    /// </summary>
    private int ComputedBodyLength =>
        DataStreamValues.Sum(value => value.BinaryLength) + EndMarkerSize;

    private int EndMarkerSize => UseImplicitEncoding ? 0 : 1;

    /// <summary>
    /// Generates the body of the ION list.
    /// </summary>
    /// <param name="buffer"><see cref="byte"/>[] instance that contains the ushort length field.</param>
    /// <param name="startIndex">Index into data to start generating body image; this index in the data will have a field that specifies the number of bytes in the rest of the structure.</param>
    /// <returns>The number of bytes used to generate the body of the ION list, including the end of stream marker (0xF9).</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> exceeds bounds of <paramref name="buffer"/>.</exception>
    protected override int GenerateBodyImage(byte[] buffer, int startIndex)
    {
        int index = startIndex;
        // Reading BodyLength also refreshes DataStreamValues, so it must run before the loop below
        // serializes them.
        int bodyLength = BodyLength;

        buffer.ValidateParameters(startIndex, bodyLength);

        foreach (IONDataStream value in DataStreamValues)
            index += value.GenerateBinaryImage(buffer, index);

        if (!UseImplicitEncoding)
            buffer[index++] = EndOfStructureArray;

        return bodyLength;
    }

    /// <summary>
    /// Parses the body of the ION list.
    /// </summary>
    /// <param name="buffer"><see cref="byte"/>[] instance that contains the ushort length field.</param>
    /// <param name="startIndex">Index into data to start parsing body image; this index in the data will have a field that specifies the number of bytes in the rest of the structure.</param>
    /// <param name="length">Length of data remaining for parsing.</param>
    /// <returns>The number of bytes used to parse the body of the ION list, including the end of stream marker (0xF9).</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> exceeds bounds of <paramref name="buffer"/>.</exception>
    /// <exception cref="InvalidOperationException">Encountered unexpected end of structure array.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    protected override int ParseBodyImage(byte[] buffer, int startIndex, int length)
    {
        int index = startIndex;

        buffer.ValidateParameters(index, length);

        IONDataStream dataStream = new();

        // The whole list body is read as one nested data stream, and its key-data list supplies
        // the items.
        index += dataStream.ParseBinaryImage(buffer, index, length - (index - startIndex));
        
        // The 0xF9 end marker is always required when parsing, even if UseImplicitEncoding is set.
        if (buffer[index] != EndOfStructureArray)
            throw new InvalidOperationException($"Expected end of structure array 0x{EndOfStructureArray:X2}, got {buffer[index]:X2}");

        index++;

        // The wrappers from the parsed list are reused, so DataStreamValues and the elements stay
        // paired by index.
        DataStreamValues = dataStream.KeyDataList.DataStreamValues;

        Resize(DataStreamValues.Length);

        for (int i = 0; i < DataStreamValues.Length; i++)
            this[i] = DataStreamValues[i].KeyData;

        return index - startIndex;
    }

    #region [ Static ]

    /// <summary>
    /// Implicitly converts a <see cref="IIONValue"/>[] to an <see cref="IONList"/>.
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IONList(IIONValue[] value)
        => new(value);

    /// <summary>
    /// Implicitly converts an <see cref="IONList"/> to a <see cref="IIONValue"/>[].
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IIONValue[](IONList? value)
        => value?.ToArray() ?? [];

    #endregion
}
