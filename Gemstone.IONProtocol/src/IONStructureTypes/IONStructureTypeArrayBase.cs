using System;
using System.Collections.Generic;
using System.Linq;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents the base class for ION array structure types.
/// </summary>
/// <typeparam name="T">Type of structures represented by this array.</typeparam>
public abstract class IONStructureTypeArrayBase<T> : IONArrayBase<T>,
    IIONStructureType,
    IIONValue,
    IIONBinaryImage,
    ISupportBinaryImage
    where T : IIONValue
{
    /// <summary>
    /// ION Structured fixed body size (1 bytes).
    /// </summary>
    public const ushort FixedBodySize = 1;

    #region [ Constructors ]
    
    /// <summary>
    /// Creates a new array of a given length.
    /// </summary>
    /// <param name="length">Length of the array to create.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="length"/> cannot be less than zero.</exception>
    protected IONStructureTypeArrayBase(int length) : base(length) { }

    /// <summary>
    /// Creates a new array with the elements in <paramref name="value"/>.
    /// </summary>
    /// <param name="value">Value to create the array with.</param>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> cannot be <c>null</c>.</exception>
    protected IONStructureTypeArrayBase(IReadOnlyList<T> value) : base(value) { }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public abstract IONStructureType Type { get; }

    /// <summary>
    /// Gets the <see cref="IONType"/>.
    /// </summary>
    protected override IONType GetIONType() => IONType.StructureArray;

    /// <summary>
    /// Gets the byte that specifies the end of this structure array.
    /// </summary>
    protected virtual byte EndOfStreamMarker => EndOfStructureArray;

    #endregion

    #region [ IIONStructureType Implementation]

    /// <summary>
    /// Gets the length of the aggregate structure array body; elements in body must implement required interface.
    /// </summary>
    protected override int BodyLength => 1 + this.Sum(value => value.BinaryLength);

    /// <summary>
    /// Generates the body of the ION structure array.
    /// </summary>
    /// <param name="buffer"><see cref="byte"/>[] instance that contains the ushort length field.</param>
    /// <param name="startIndex">Index into data to start generating body image; this index in the data will have a field that specifies the number of bytes in the rest of the structure.</param>
    /// <returns>The number of bytes used to generate the body of the ION structure.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> exceeds bounds of <paramref name="buffer"/>.</exception>
    protected override int GenerateBodyImage(byte[] buffer, int startIndex)
    {
        // The body is the elements in order followed by one end marker byte, which is the extra 1
        // counted in BodyLength.
        int index = startIndex;
        int bodyLength = BodyLength;

        buffer.ValidateParameters(startIndex, bodyLength);

        foreach (T value in this)
            index += value.GenerateBinaryImage(buffer, index);

        buffer[index++] = EndOfStreamMarker;

        return bodyLength;
    }

    /// <summary>
    /// Parses the body of the ION structure array.
    /// </summary>
    /// <param name="buffer"><see cref="byte"/>[] instance that contains the ushort length field.</param>
    /// <param name="startIndex">Index into data to start parsing body image; this index in the data will have a field that specifies the number of bytes in the rest of the structure.</param>
    /// <param name="length">Length of data available for parsing.</param>
    /// <returns>The number of bytes used to parse the body of the ION structure.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> exceeds bounds of <paramref name="buffer"/>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    protected override int ParseBodyImage(byte[] buffer, int startIndex, int length)
    {
        int index = startIndex;

        buffer.ValidateParameters(index, length);

        List<T> values = [];

        // Elements are read until the end marker byte appears; there is no element count. An
        // element that starts with the marker byte ends the loop early, and input without a marker
        // runs past the buffer.
        while (buffer[index] != EndOfStreamMarker)
        {
            T value = NewElement();
            
            index += value.ParseBinaryImage(buffer, index, length - (index - startIndex));
            
            values.Add(value);
        }

        // Skips the end marker so the returned count includes it.
        index++;

        // The array is resized to the parsed count, which replaces any earlier contents.
        Resize(values.Count);

        for (int i = 0; i < values.Count; i++)
            this[i] = values[i];

        return index - startIndex;
    }

    /// <summary>
    /// Creates a new element to be added to the end of this array.
    /// </summary>
    /// <returns>New element.</returns>
    protected virtual T NewElement() => Activator.CreateInstance<T>();

    #endregion
}
