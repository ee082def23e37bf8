using System.Collections.Generic;
using System.Linq;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an array of <see cref="IONUInt"/> whose elements are all encoded in the same width.
/// </summary>
public class IONUIntArray : IONNativeTypeArrayBase<IONUInt>, IIONIntegerArray
{
    private int? m_elementSize;

    /// <summary>
    /// Creates a new instance of <see cref="IONUIntArray"/>.
    /// </summary>
    /// <param name="length">The number of elements.</param>
    public IONUIntArray(int length) : base(length)
    {
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONUIntArray"/>.
    /// </summary>
    /// <param name="length">The number of elements.</param>
    /// <param name="elementSize">The fixed number of bytes used to represent each element.</param>
    public IONUIntArray(int length, int elementSize) : base(length)
    {
        m_elementSize = elementSize;
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONUIntArray"/>.
    /// </summary>
    /// <param name="value">The elements.</param>
    public IONUIntArray(IReadOnlyList<IONUInt> value) : base(value)
    {
        // A source integer array that declares a size passes it on.
        m_elementSize = (value as IIONIntegerArray)?.ElementSize;
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONUIntArray"/>.
    /// </summary>
    /// <param name="value">The elements.</param>
    public IONUIntArray(IReadOnlyList<uint> value) : base(Cast(value, IONUInt.Convert))
    {
    }

    /// <inheritdoc />
    public override IONType Type => IONType.UIntArray;

    /// <summary>
    /// Gets the uniform size of each element: the one given, else the widest element's.
    /// </summary>
    public override int ElementSize => m_elementSize ?? this.Select(element => element.BinaryLength).DefaultIfEmpty(0).Max();

    int? IIONIntegerArray.ElementSize => m_elementSize;

    /// <inheritdoc />
    protected override int GenerateElementImage(ref IONUInt element, byte[] buffer, int index)
    {
        element.BinaryLength = ElementSize;
        return base.GenerateElementImage(ref element, buffer, index);
    }

    /// <inheritdoc />
    protected override int ParseElementImage(ref IONUInt element, byte[] buffer, int startIndex, int length)
    {
        element.BinaryLength = ElementSize;
        return base.ParseElementImage(ref element, buffer, startIndex, length);
    }

    /// <summary>
    /// Implicitly casts a <see cref="IONUInt"/> array as an <see cref="IONUIntArray"/>.
    /// </summary>
    public static implicit operator IONUIntArray(IONUInt[] value) => new(value);

    /// <summary>
    /// Implicitly casts a <see cref="IONUIntArray"/> as a <see cref="uint"/> array.
    /// </summary>
    public static implicit operator uint[](IONUIntArray value) => Cast<IONUIntArray, uint>(value, IONUInt.Convert);
}
