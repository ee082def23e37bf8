using System.Collections.Generic;
using System.Linq;
using Gemstone.Numeric;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an array of <see cref="IONInt"/> whose binary representation is self-describing.
/// </summary>
public class IONIntArray : IONNativeTypeArrayBase<IONInt>, IIONIntegerArray
{
    private int? m_elementSize;

    /// <summary>
    /// Creates a new instance of <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="length">The number of elements that the internal backing <see cref="IONArrayBase{TElement}.Items"/> can initially store.</param>
    public IONIntArray(int length) : base(length)
    {
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="length">The number of elements that the internal backing <see cref="IONArrayBase{TElement}.Items"/> array can initially store.</param>
    /// <param name="elementSize">The fixed number of bytes used to represent each <see cref="IONInt"/> element.</param>
    public IONIntArray(int length, int elementSize) : base(length)
    {
        m_elementSize = elementSize;
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="value">List of <see cref="IONInt"/> elements used to populate <see cref="IONArrayBase{TElement}.Items"/>.</param>
    public IONIntArray(IReadOnlyList<IONInt> value) : base(value)
    {
        // A source integer array that declares a size passes it on; otherwise the size is computed
        // from the elements.
        m_elementSize = GetElementSize(value);
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="value">List of <see cref="int"/> elements used to populate <see cref="IONArrayBase{TElement}.Items"/>.</param>
    public IONIntArray(IReadOnlyList<int> value) : base(Cast(value, IONInt.Convert))
    {
    }

    /// <summary>
    /// Gets the type of the array.
    /// </summary>
    public override IONType Type => IONType.IntArray;

    /// <summary>
    /// Gets the uniform size of each element in the array.
    /// </summary>
    public override int ElementSize => m_elementSize ?? ComputeElementSize();

    /// <summary>
    /// This exposes only an explicitly set size and returns null when the size would be computed.
    /// </summary>
    int? IIONIntegerArray.ElementSize => m_elementSize;

    /// <summary>
    /// Generates the array's body of an IONProtocol binary image.
    /// </summary>
    /// <param name="buffer">The buffer that will receive the generated binary image.</param>
    /// <param name="startIndex">Offset index into <paramref name="buffer"/> that marks the start of writeable data.</param>
    protected override int GenerateBodyImage(byte[] buffer, int startIndex)
    {
        // The size is fixed once for the whole body so every element uses the same width, even if
        // elements change length while being written. The previous setting is restored afterwards,
        // so an array without an explicit size goes back to computing it on demand.
        int? previousElementSize = m_elementSize;
        m_elementSize = ElementSize;

        try
        {
            return base.GenerateBodyImage(buffer, startIndex);
        }
        finally
        {
            // The restore runs even if writing throws, so a failed write never leaves a computed
            // size pinned on the array.
            m_elementSize = previousElementSize;
        }
    }

    /// <summary>
    /// Parses the bytes in <paramref name="buffer"/> to populate the array.
    /// </summary>
    /// <param name="buffer">The array of bytes to parse.</param>
    /// <param name="startIndex">The index of the first byte to parse in <paramref name="buffer"/>.</param>
    /// <param name="length">The number of bytes available in <paramref name="buffer"/> to parse.</param>
    protected override int ParseBodyImage(byte[] buffer, int startIndex, int length)
    {
        int? previousElementSize = m_elementSize;
        // When no size was given, the size computed from the current elements decides the width
        // read for each element, so the element count and lengths must already be set before
        // parsing.
        m_elementSize = ElementSize;

        try
        {
            return base.ParseBodyImage(buffer, startIndex, length);
        }
        finally
        {
            m_elementSize = previousElementSize;
        }
    }

    /// <summary>
    /// Generates and writes element's binary image to <paramref name="buffer"/>.
    /// </summary>
    /// <param name="element">The element whose binary image is to be generated.</param>
    /// <param name="buffer">The buffer that will receive the generated binary image.</param>
    /// <param name="index">The start index within <paramref name="buffer"/> where data is to be written.</param>
    protected override int GenerateElementImage(ref IONInt element, byte[] buffer, int index)
    {
        // Setting each element's width to the array size makes every element occupy the same
        // number of bytes. The setter throws if the element value needs more bytes than
        // ElementSize.
        element.BinaryLength = ElementSize;
        return base.GenerateElementImage(ref element, buffer, index);
    }

    /// <summary>
    /// Parses the bytes in <paramref name="buffer"/> to produce an element.
    /// </summary>
    /// <param name="element">The element to be parsed.</param>
    /// <param name="buffer">The array of bytes to parse.</param>
    /// <param name="startIndex">The index of the first byte to parse in <paramref name="buffer"/>.</param>
    /// <param name="length">The number of bytes available in <paramref name="buffer"/> to parse.</param>
    protected override int ParseElementImage(ref IONInt element, byte[] buffer, int startIndex, int length)
    {
        // The width must be assigned before the base parse, because IONInt reads exactly
        // BinaryLength bytes.
        element.BinaryLength = ElementSize;
        return base.ParseElementImage(ref element, buffer, startIndex, length);
    }

    /// <summary>
    /// Implicitly casts a <see cref="IONInt"/> array as an <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONInt"/> array to cast.</param>
    /// <returns><paramref name="value"/> as the requested type.</returns>
    public static implicit operator IONIntArray(IONInt[] value)
    {
        return new IONIntArray(value);
    }

    /// <summary>
    /// Implicitly casts a <see cref="IONIntArray"/> as a <see cref="IONInt"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONIntArray"/> to cast.</param>
    /// <returns><paramref name="value"/> as the requested type.</returns>
    public static implicit operator IONInt[](IONIntArray value)
    {
        return Cast<IONIntArray>(value);
    }

    /// <summary>
    /// Implicitly casts a <see cref="int"/> array as an <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="int"/> array to cast.</param>
    /// <returns><paramref name="value"/> as the requested type.</returns>
    public static implicit operator IONIntArray(int[] value)
    {
        return new IONIntArray(value);
    }

    /// <summary>
    /// Implicitly casts a <see cref="IONIntArray"/> as a <see cref="int"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONIntArray"/> to cast.</param>
    /// <returns><paramref name="value"/> as the requested type.</returns>
    public static implicit operator int[](IONIntArray value)
    {
        return Cast<IONIntArray, int>(value, IONInt.Convert);
    }

    /// <summary>
    /// Implicitly casts a <see cref="Int24"/> array as an <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="Int24"/> array to cast.</param>
    /// <returns><paramref name="value"/> as the requested type.</returns>
    public static implicit operator IONIntArray(Int24[] value)
    {
        // A null input array passes null through to the list constructor.
        return new IONIntArray(value != null ? value.Select(item => new IONInt((int)item)).ToList() : null);
    }

    /// <summary>
    /// Implicitly casts a <see cref="short"/> array as an <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="short"/> array to cast.</param>
    /// <returns><paramref name="value"/> as the requested type.</returns>
    public static implicit operator IONIntArray(short[] value)
    {
        return new IONIntArray(value != null ? value.Select(item => new IONInt((int)item)).ToList() : null);
    }

    /// <summary>
    /// Implicitly casts a <see cref="sbyte"/> array as an <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="sbyte"/> array to cast.</param>
    /// <returns><paramref name="value"/> as the requested type.</returns>
    public static implicit operator IONIntArray(sbyte[] value)
    {
        return new IONIntArray(value != null ? value.Select(item => new IONInt((int)item)).ToList() : null);
    }

    /// <summary>
    /// Computes the value of the element size of the array based off each element's current binary length.
    /// </summary>
    /// <returns>The max value of all elements' binary lengths or zero if the array is empty.</returns>
    private int ComputeElementSize()
    {
        // The widest element sets the uniform size. For example, elements of 1, -200 and 70000
        // have lengths 1, 2 and 3, so every element is written in 3 bytes. An empty array gives 0.
        return this.Select(element => element.BinaryLength).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// Gets the element size if <paramref name="value"/> is of type <see cref="IIONIntegerArray"/>.
    /// </summary>
    private int? GetElementSize<T>(IReadOnlyList<T> value) where T:struct, IIONNativeType
    {
        // This yields a value only when the list itself is an integer array carrying an explicit
        // size, and null otherwise.
        return (value as IIONIntegerArray)?.ElementSize;
    }
}
