using System;
using System.Collections.Generic;
using System.Linq;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an array of numeric object types, without any value arrays.
/// </summary>
public class IONNumericArray : IONNativeTypeArrayBase<IONNumeric>, IIONIntegerArray
{
    #region [ Members ]

    /// <summary>
    /// Null means the integer element size is derived from the elements; set only by the sized
    /// constructor, the integer array constructors, or temporarily while encoding.
    /// </summary>
    private int? m_elementSize;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class.
    /// </summary>
    /// <param name="length">The length of the array.</param>
    public IONNumericArray(int length)
        : base(length)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class.
    /// </summary>
    /// <param name="length">The length of the array.</param>
    /// <param name="elementSize">The element size for integer arrays.</param>
    public IONNumericArray(int length, int elementSize)
        : base(length)
    {
        // Fixes the width used for every integer element when encoding; it has no effect on bool
        // or float arrays.
        m_elementSize = elementSize;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class with the specified value.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    public IONNumericArray(IReadOnlyList<IONNumeric> value)
        : base(value)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class with the specified value.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    public IONNumericArray(IReadOnlyList<bool> value)
        : base(Cast(value, IONNumeric.Convert))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class with the specified value.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    public IONNumericArray(IReadOnlyList<IONBool> value)
        : base(Cast(value, IONNumeric.Convert))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class with the specified value.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    public IONNumericArray(IReadOnlyList<float> value)
        : base(Cast(value, IONNumeric.Convert))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class with the specified value.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    public IONNumericArray(IReadOnlyList<IONFloat> value)
        : base(Cast(value, IONNumeric.Convert))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class with the specified value.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    public IONNumericArray(IReadOnlyList<int> value)
        : base(Cast(value, IONNumeric.Convert))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class with the specified value.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    public IONNumericArray(IReadOnlyList<IONInt> value)
        : base(Cast(value, IONNumeric.Convert))
    {
        // Keeps the element size of the source when it is an integer array that declares one, so a
        // round trip through IONNumericArray keeps the same encoded width.
        m_elementSize = GetElementSize(value);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class with the specified value.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    public IONNumericArray(IReadOnlyList<uint> value)
        : base(Cast(value, IONNumeric.Convert))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumericArray"/> class with the specified value.
    /// </summary>
    /// <param name="value">The array as a read-only list.</param>
    public IONNumericArray(IReadOnlyList<IONUInt> value)
        : base(Cast(value, IONNumeric.Convert))
    {
        // Same as for signed integers: carries over a declared element size from the source array.
        m_elementSize = GetElementSize(value);
    }

    #endregion

    #region [ Operators ]

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONBool"/> array to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONBool"/> array to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(IONBool[] value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see cref="IONBool"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see cref="IONBool"/> array.</param>
    /// <returns>The converted <see cref="IONBool"/> array value.</returns>
    public static implicit operator IONBool[](IONNumericArray value) =>
        Cast<IONNumericArray, IONBool>(value, IONNumeric.ConvertIONBool);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONBoolArray"/> to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONBoolArray"/> to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(IONBoolArray value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see cref="IONBoolArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see cref="IONBoolArray"/>.</param>
    /// <returns>The converted <see cref="IONBoolArray"/> value.</returns>
    public static implicit operator IONBoolArray(IONNumericArray value) =>
        Cast<IONNumericArray, IONBool>(value, IONNumeric.ConvertIONBool);

    /// <summary>
    /// Performs an implicit conversion from a <see langword="bool"/> array to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see langword="bool"/> array to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(bool[] value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see langword="bool"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see langword="bool"/> array.</param>
    /// <returns>The converted <see langword="bool"/> array value.</returns>
    public static implicit operator bool[](IONNumericArray value) =>
        Cast<IONNumericArray, bool>(value, IONNumeric.ConvertBool);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONFloat"/> array to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONFloat"/> array to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(IONFloat[] value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see cref="IONFloat"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see cref="IONFloat"/> array.</param>
    /// <returns>The converted <see cref="IONFloat"/> array value.</returns>
    public static implicit operator IONFloat[](IONNumericArray value) =>
        Cast<IONNumericArray, IONFloat>(value, IONNumeric.ConvertIONFloat);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONFloatArray"/> to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONFloatArray"/> to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(IONFloatArray value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see cref="IONFloatArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see cref="IONFloatArray"/>.</param>
    /// <returns>The converted <see cref="IONFloatArray"/> value.</returns>
    public static implicit operator IONFloatArray(IONNumericArray value) =>
        Cast<IONNumericArray, IONFloat>(value, IONNumeric.ConvertIONFloat);

    /// <summary>
    /// Performs an implicit conversion from a <see langword="float"/> array to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see langword="float"/> array to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(float[] value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see langword="float"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see langword="float"/> array.</param>
    /// <returns>The converted <see langword="float"/> array value.</returns>
    public static implicit operator float[](IONNumericArray value) =>
        Cast<IONNumericArray, float>(value, IONNumeric.ConvertSingle);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONInt"/> array to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONInt"/> array to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(IONInt[] value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see cref="IONInt"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see cref="IONInt"/> array.</param>
    /// <returns>The converted <see cref="IONInt"/> array value.</returns>
    public static implicit operator IONInt[](IONNumericArray value) =>
        Cast<IONNumericArray, IONInt>(value, IONNumeric.ConvertIONInt);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONIntArray"/> to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONIntArray"/> to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(IONIntArray value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see cref="IONIntArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see cref="IONIntArray"/>.</param>
    /// <returns>The converted <see cref="IONIntArray"/> value.</returns>
    public static implicit operator IONIntArray(IONNumericArray value) =>
        Cast<IONNumericArray, IONInt>(value, IONNumeric.ConvertIONInt);

    /// <summary>
    /// Performs an implicit conversion from an <see langword="int"/> array to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see langword="int"/> array to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(int[] value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see langword="int"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see langword="int"/> array.</param>
    /// <returns>The converted <see langword="int"/> array value.</returns>
    public static implicit operator int[](IONNumericArray value) =>
        Cast<IONNumericArray, int>(value, IONNumeric.ConvertInt32);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONUInt"/> array to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONUInt"/> array to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(IONUInt[] value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see cref="IONUInt"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see cref="IONUInt"/> array.</param>
    /// <returns>The converted <see cref="IONUInt"/> array value.</returns>
    public static implicit operator IONUInt[](IONNumericArray value) =>
        Cast<IONNumericArray, IONUInt>(value, IONNumeric.ConvertIONUInt);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONUIntArray"/> to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONUIntArray"/> to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(IONUIntArray value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see cref="IONUIntArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see cref="IONUIntArray"/>.</param>
    /// <returns>The converted <see cref="IONUIntArray"/> value.</returns>
    public static implicit operator IONUIntArray(IONNumericArray value) =>
        Cast<IONNumericArray, IONUInt>(value, IONNumeric.ConvertIONUInt);

    /// <summary>
    /// Performs an implicit conversion from an <see langword="uint"/> array to <see cref="IONNumericArray"/>.
    /// </summary>
    /// <param name="value">The <see langword="uint"/> array to convert to <see cref="IONNumericArray"/>.</param>
    /// <returns>The converted <see cref="IONNumericArray"/> value.</returns>
    public static implicit operator IONNumericArray(uint[] value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from a <see cref="IONNumericArray"/> to <see langword="uint"/> array.
    /// </summary>
    /// <param name="value">The <see cref="IONNumericArray"/> to convert to <see langword="uint"/> array.</param>
    /// <returns>The converted <see langword="uint"/> array value.</returns>
    public static implicit operator uint[](IONNumericArray value) =>
        Cast<IONNumericArray, uint>(value, IONNumeric.ConvertUInt32);

    #endregion

    #region [ Properties ]

    /// <inheritdoc />
    public override IONType Type => IONType.NumericArray;

    /// <inheritdoc />
    public IONType BaseType => Length == 0 ? IONType.BoolArray : this[0].BaseType switch
    {
        IONType.Bool => IONType.BoolArray,
        IONType.Float => IONType.FloatArray,
        IONType.Int => IONType.IntArray,
        IONType.UInt => IONType.UIntArray,
        _ => throw InvalidBaseTypeException(this[0].BaseType)
    };

    /// <inheritdoc />
    public IONType ElementType => BaseType switch
    {
        IONType.BoolArray => IONType.Bool,
        IONType.FloatArray => IONType.Float,
        IONType.IntArray => IONType.Int,
        IONType.UIntArray => IONType.UInt,
        _ => throw InvalidBaseTypeException(BaseType)
    };

    /// <inheritdoc />
    public override int ElementSize => BaseType switch
    {
        IONType.BoolArray => 1,
        IONType.FloatArray => IONFloat.Size,
        IONType.IntArray => m_elementSize ?? ComputeElementSize(),
        IONType.UIntArray => m_elementSize ?? ComputeElementSize(),
        _ => throw InvalidBaseTypeException(BaseType)
    };

    // Explicit interface implementation to hide property from public API
    int? IIONIntegerArray.ElementSize => m_elementSize;

    #endregion

    #region [ Methods ]

    /// <inheritdoc />
    protected override int GenerateBodyImage(byte[] buffer, int startIndex)
    {
        // Precompute ElementSize for integer arrays since we need it for encoding
        int? previousElementSize = m_elementSize;
        m_elementSize = ElementSize;

        // The element size is cached only for the duration of this encode, so each element is
        // written at the same width.
        try
        {
            // Each element is checked against the type of the first element and resized to the
            // cached width in GenerateElementImage.
            return base.GenerateBodyImage(buffer, startIndex);
        }
        finally
        {
            // Restored even when encoding throws, so a later change to the elements is not encoded
            // with a stale computed width, while a size given to a constructor stays.
            m_elementSize = previousElementSize;
        }
    }

    /// <inheritdoc />
    protected override int ParseBodyImage(byte[] buffer, int startIndex, int length) =>
        throw new NotSupportedException("IONNumericArray cannot be parsed directly; parse as the base type and then convert");

    /// <inheritdoc />
    protected override int GenerateElementImage(ref IONNumeric element, byte[] buffer, int index)
    {
        // The array type is decided by the first element, so a mixed array is rejected only when
        // encoding reaches the first mismatched element, after earlier elements are already in the
        // buffer.
        if (element.BaseType != ElementType)
            throw new InvalidOperationException("Unable to generate binary image for numeric array with mixed types");

        // A bool takes one byte, 0 or 1, as in an IONBoolArray.
        if (ElementType == IONType.Bool)
        {
            buffer[index] = (byte)(element ? 1 : 0);
            return 1;
        }

        // Forces every element to the common width; for integers this is the largest element's
        // length, and for floats 4.
        element.BinaryLength = ElementSize;

        return base.GenerateElementImage(ref element, buffer, index);
    }

    /// <summary>
    /// Uses the widest element so no value is truncated; an empty array gives 0, for example
    /// lengths 1, 3 and 2 give 3.
    /// </summary>
    private int ComputeElementSize() => this.Select(element => element.BinaryLength).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Only sources that implement IIONIntegerArray carry a size; plain lists give null so the size
    /// is computed later.
    /// </summary>
    private int? GetElementSize<T>(IReadOnlyList<T> value) where T : struct, IIONNativeType =>
        value is IIONIntegerArray array ? array.ElementSize : null;

    /// <summary>
    /// The parameter name is always reported as "baseType", even when the invalid value is an array
    /// type.
    /// </summary>
    private static ArgumentOutOfRangeException InvalidBaseTypeException(IONType baseType) =>
        new(nameof(baseType), $"Invalid numeric: {baseType}, must be {IONType.Bool}, {IONType.Float}, {IONType.Int}, or {IONType.UInt}");

    #endregion
}
