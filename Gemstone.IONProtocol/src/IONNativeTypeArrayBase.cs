using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;
using Gemstone.StringExtensions;
using System;
using System.Collections.Generic;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents a base class implementation of an array of native types.
/// </summary>
public abstract class IONNativeTypeArrayBase<T> : IONArrayBase<T>, IIONNativeTypeArray where T : struct, IIONNativeType
{
    /// <inheritdoc />
    public abstract IONType Type { get; }

    /// <inheritdoc />
    public abstract int ElementSize { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNativeTypeArrayBase{T}"/> class.
    /// </summary>
    /// <param name="length">The length of the array.</param>
    protected IONNativeTypeArrayBase(int length)
        : base(length)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNativeTypeArrayBase{T}"/> class.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    protected IONNativeTypeArrayBase(IReadOnlyList<T> value)
        : base(value)
    {
    }

    /// <inheritdoc />
    protected override IONType GetIONType() => Type;

    /// <inheritdoc />
    protected override int BodyLength => Length * ElementSize;

    /// <inheritdoc />
    protected override int GenerateBodyImage(byte[] buffer, int startIndex)
    {
        // The offset advances by what each element reports writing, while the return value is
        // always the precomputed BodyLength, so the two diverge if an element writes a different
        // count than ElementSize.
        int offset = startIndex;
        int length = BodyLength;

        // Checks the whole body range up front, so a short buffer fails before any element is
        // written rather than part way through.
        buffer.ValidateParameters(startIndex, length);

        // Elements are passed by ref so any change made while encoding, such as a resized binary
        // length, stays in the stored element.
        for (int i = 0; i < Length; i++)
            offset += GenerateElementImage(ref this[i], buffer, offset);

        return length;
    }

    /// <inheritdoc />
    protected override int ParseBodyImage(byte[] buffer, int startIndex, int length)
    {
        // Length comes from the array itself, not from the buffer, so the array must already be
        // sized to the element count before parsing.
        int offset = startIndex;

        buffer.ValidateParameters(offset, length);

        // Each element gets only the bytes left in the body: with startIndex 10, length 12 and
        // offset 18, the next element sees 12 - 8 = 4 bytes.
        for (int i = 0; i < Length; i++)
            offset += ParseElementImage(ref this[i], buffer, offset, length - (offset - startIndex));

        // Returns the bytes actually consumed, which can be less than the length offered.
        return offset - startIndex;
    }

    /// <summary>
    /// Encodes the element in this array as binary image.
    /// </summary>
    /// <param name="element">The current element.</param>
    /// <param name="buffer">The target buffer for the element image.</param>
    /// <param name="index">The index into the buffer to start writing.</param>
    /// <returns>The number of bytes in the binary image.</returns>
    protected virtual int GenerateElementImage(ref T element, byte[] buffer, int index) => element.GenerateBinaryImage(buffer, index);

    /// <summary>
    /// Extracts an array element from a binary buffer.
    /// </summary>
    /// <param name="element">The current element.</param>
    /// <param name="buffer">The source buffer for the element image.</param>
    /// <param name="startIndex">The start index to begin parsing.</param>
    /// <param name="length">The length available for parsing.</param>
    /// <returns>The number of bytes consumed.</returns>
    protected virtual int ParseElementImage(ref T element, byte[] buffer, int startIndex, int length) => element.ParseBinaryImage(buffer, startIndex, length);
}
