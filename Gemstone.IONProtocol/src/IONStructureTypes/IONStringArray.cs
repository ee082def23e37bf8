using System;
using System.Collections.Generic;
using Gemstone.ArrayExtensions;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents an array of <see cref="IONString"/>.
/// </summary>
public class IONStringArray : IONStructureTypeArrayBase<IONString>
{
    /// <summary>
    /// ION String array fixed header size (1 bytes).
    /// </summary>
    public const ushort FixedHeaderSize = 1;

    /// <summary>
    /// Creates a new array of a given length.
    /// </summary>
    /// <param name="length">Length of the array to create.</param>
    public IONStringArray(int length) : base(length) { }
    /// <summary>
    /// Creates a new array with the elements in <paramref name="value"/>.
    /// </summary>
    /// <param name="value">Value to create the array with.</param>
    public IONStringArray(IReadOnlyList<IONString> value) : base(value) { }

    /// <summary>
    /// Implicitly converts a <see cref="IONString"/>[] to a <see cref="IONStringArray"/>.
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IONStringArray(IONString[] value)
        => new(value);

    /// <summary>
    /// Implicitly converts a <see cref="IONStringArray"/> to an <see cref="IONString"/>[].
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IONString[](IONStringArray value)
        => Cast<IONStringArray>(value);

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.StringArray;

    /// <summary>
    /// Gets the end of stream marker.
    /// </summary>
    protected override byte EndOfStreamMarker => IONDataStream.EndOfStructureMarker;

    /// <summary>
    /// Gets the header length.
    /// </summary>
    protected override int HeaderLength => FixedHeaderSize;

    /// <summary>
    /// Generates the header of the ION string array. ION string array has a single byte that identifies the format as start of a list (0x05).
    /// </summary>
    /// <param name="buffer">Target buffer for generated header image.</param>
    /// <param name="startIndex">0-based starting index in the <paramref name="buffer"/> to start writing data.</param>
    /// <returns>The number of bytes used to generate the header of the ION string array.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> exceeds bounds of <paramref name="buffer"/>.</exception>
    protected override int GenerateHeaderImage(byte[] buffer, int startIndex)
    {
        // The 1-byte header precedes the elements, and the body ends with 0xF3 instead of the base
        // class's 0xF9.
        int index = startIndex;
        int headerLength = HeaderLength;

        buffer.ValidateParameters(startIndex, headerLength);

        buffer[index++] = IONDataStream.StartOfListMarker;

        return headerLength;
    }

    /// <summary>
    /// Parses the header of the ION string array. ION string array has a single byte that identifies the format as start of a list (0x05).
    /// </summary>
    /// <param name="buffer">Buffer that contains binary image to parse.</param>
    /// <param name="startIndex">0-based starting index of body image in the <paramref name="buffer"/> to parse.</param>
    /// <param name="length">Length of data available for parsing.</param>
    /// <returns>The number of bytes used during parsing.</returns>
    /// <exception cref="InvalidOperationException">Encountered unexpected start of list marker.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> exceeds bounds of <paramref name="buffer"/>.</exception>
    protected override int ParseHeaderImage(byte[] buffer, int startIndex, int length)
    {
        int index = startIndex;

        buffer.ValidateParameters(index, length);

        byte value = buffer[index++];

        // Any start byte other than 0x05 is rejected before the elements are parsed.
        if (value != IONDataStream.StartOfListMarker)
            throw new InvalidOperationException($"Encountered unexpected start of list marker 0x{value:X} for {GetType().Name}, expected value is 0x{IONDataStream.StartOfListMarker:X}.");

        return index - startIndex;
    }
}
