using System.Collections.Generic;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an array of <see cref="IONBool"/>. Unlike a single boolean, whose value travels in the
/// key flags, each element takes one byte on the wire: 0 for false, 1 for true.
/// </summary>
public class IONBoolArray : IONNativeTypeArrayBase<IONBool>
{
    /// <summary>
    /// Creates a new <see cref="IONBoolArray"/>.
    /// </summary>
    /// <param name="length">The number of elements.</param>
    public IONBoolArray(int length) : base(length) { }

    /// <summary>
    /// Creates a new <see cref="IONBoolArray"/>.
    /// </summary>
    /// <param name="value">The elements.</param>
    public IONBoolArray(IReadOnlyList<IONBool> value) : base(value) { }

    /// <summary>
    /// Creates a new <see cref="IONBoolArray"/>.
    /// </summary>
    /// <param name="value">The elements.</param>
    public IONBoolArray(IReadOnlyList<bool> value) : base(Cast(value, IONBool.Convert)) { }

    /// <summary>
    /// Implicitly casts a <see cref="IONBool"/> array as an <see cref="IONBoolArray"/>.
    /// </summary>
    public static implicit operator IONBoolArray(IONBool[] value) => new(value);

    /// <inheritdoc />
    public override IONType Type => IONType.BoolArray;

    /// <inheritdoc />
    public override int ElementSize => 1;

    /// <inheritdoc />
    protected override int GenerateElementImage(ref IONBool element, byte[] buffer, int index)
    {
        buffer[index] = (byte)(element ? 1 : 0);
        return 1;
    }

    /// <inheritdoc />
    protected override int ParseElementImage(ref IONBool element, byte[] buffer, int startIndex, int length)
    {
        element = buffer[startIndex] != 0;
        return 1;
    }
}
