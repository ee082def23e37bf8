using Gemstone.IO.Parsing;
using Gemstone.Numeric;
using System;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents any ION base numeric type and is optimized to avoid boxing and enable convertible mathematical operations.
/// </summary>
public readonly struct IONNumeric : IIONNativeType
{
    /// <summary>
    /// Holds one of the boxed IONBool, IONFloat, IONInt or IONUInt values; a default struct leaves
    /// it null, which HasBaseValue reports and most members below do not guard against.
    /// </summary>
    private readonly IIONNativeType m_value;

    #region [ Constructors ]

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(bool value) => m_value = new IONBool(value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(IONBool value) => m_value = value;

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(float value) => m_value = new IONFloat(value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(IONFloat value) => m_value = value;

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(int value) => m_value = new IONInt(value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(Int24 value) => m_value = new IONInt(value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(short value) => m_value = new IONInt((int)value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(sbyte value) => m_value = new IONInt((int)value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(IONInt value) => m_value = value;

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(uint value) => m_value = new IONUInt(value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(UInt24 value) => m_value = new IONUInt(value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(ushort value) => m_value = new IONUInt(value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(byte value) => m_value = new IONUInt(value);

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(IONUInt value) => m_value = value;

    /// <summary>
    /// Initializes a new instance of the <see cref="IONNumeric"/> structure.
    /// </summary>
    /// <param name="value">The value of the element.</param>
    public IONNumeric(IONNumeric value) => m_value = value.m_value;

    #endregion

    #region [ Operators ]

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONNumeric"/> to <see cref="IONBool"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumeric"/> to convert to <see cref="IONBool"/>.</param>
    /// <returns>The converted <see cref="IONBool"/> value.</returns>
    public static implicit operator IONBool(IONNumeric value) =>
        new(((IConvertible)value).ToBoolean(null));

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONNumeric"/> to <see langword="bool"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumeric"/> to convert to <see langword="bool"/>.</param>
    /// <returns>The converted <see langword="bool"/> value.</returns>
    public static implicit operator bool(IONNumeric value) =>
        ((IConvertible)value).ToBoolean(null);

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONBool"/> to <see cref="IONNumeric"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONBool"/> to convert to <see cref="IONNumeric"/>.</param>
    /// <returns>The converted <see cref="IONNumeric"/> value.</returns>
    public static implicit operator IONNumeric(IONBool value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from <see langword="bool"/> to <see cref="IONNumeric"/>.
    /// </summary>
    /// <param name="value">The <see langword="bool"/> to convert to <see cref="IONNumeric"/>.</param>
    /// <returns>The converted <see cref="IONNumeric"/> value.</returns>
    public static implicit operator IONNumeric(bool value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONNumeric"/> to <see cref="IONFloat"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumeric"/> to convert to <see cref="IONFloat"/>.</param>
    /// <returns>The converted <see cref="IONFloat"/> value.</returns>
    public static implicit operator IONFloat(IONNumeric value) =>
        new(((IConvertible)value).ToSingle(null));

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONNumeric"/> to <see langword="float"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumeric"/> to convert to <see langword="float"/>.</param>
    /// <returns>The converted <see langword="float"/> value.</returns>
    public static implicit operator float(IONNumeric value) =>
        ((IConvertible)value).ToSingle(null);

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONFloat"/> to <see cref="IONNumeric"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONFloat"/> to convert to <see cref="IONNumeric"/>.</param>
    /// <returns>The converted <see cref="IONNumeric"/> value.</returns>
    public static implicit operator IONNumeric(IONFloat value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from <see langword="float"/> to <see cref="IONNumeric"/>.
    /// </summary>
    /// <param name="value">The <see langword="float"/> to convert to <see cref="IONNumeric"/>.</param>
    /// <returns>The converted <see cref="IONNumeric"/> value.</returns>
    public static implicit operator IONNumeric(float value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONNumeric"/> to <see cref="IONInt"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumeric"/> to convert to <see cref="IONInt"/>.</param>
    /// <returns>The converted <see cref="IONInt"/> value.</returns>
    public static implicit operator IONInt(IONNumeric value) =>
        new(((IConvertible)value).ToInt32(null));

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONNumeric"/> to <see langword="int"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumeric"/> to convert to <see langword="int"/>.</param>
    /// <returns>The converted <see langword="int"/> value.</returns>
    public static implicit operator int(IONNumeric value) =>
        ((IConvertible)value).ToInt32(null);

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONInt"/> to <see cref="IONNumeric"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONInt"/> to convert to <see cref="IONNumeric"/>.</param>
    /// <returns>The converted <see cref="IONNumeric"/> value.</returns>
    public static implicit operator IONNumeric(IONInt value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from <see langword="int"/> to <see cref="IONNumeric"/>.
    /// </summary>
    /// <param name="value">The <see langword="int"/> to convert to <see cref="IONNumeric"/>.</param>
    /// <returns>The converted <see cref="IONNumeric"/> value.</returns>
    public static implicit operator IONNumeric(int value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONNumeric"/> to <see cref="IONUInt"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumeric"/> to convert to <see cref="IONUInt"/>.</param>
    /// <returns>The converted <see cref="IONUInt"/> value.</returns>
    public static implicit operator IONUInt(IONNumeric value) =>
        new(((IConvertible)value).ToUInt32(null));

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONNumeric"/> to <see langword="uint"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONNumeric"/> to convert to <see langword="uint"/>.</param>
    /// <returns>The converted <see langword="uint"/> value.</returns>
    public static implicit operator uint(IONNumeric value) =>
        ((IConvertible)value).ToUInt32(null);

    /// <summary>
    /// Performs an implicit conversion from <see cref="IONUInt"/> to <see cref="IONNumeric"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONUInt"/> to convert to <see cref="IONNumeric"/>.</param>
    /// <returns>The converted <see cref="IONNumeric"/> value.</returns>
    public static implicit operator IONNumeric(IONUInt value) =>
        new(value);

    /// <summary>
    /// Performs an implicit conversion from <see langword="uint"/> to <see cref="IONNumeric"/>.
    /// </summary>
    /// <param name="value">The <see langword="uint"/> to convert to <see cref="IONNumeric"/>.</param>
    /// <returns>The converted <see cref="IONNumeric"/> value.</returns>
    public static implicit operator IONNumeric(uint value) =>
        new(value);

    #endregion

    #region [ Properties ]

    /// <inheritdoc />
    public IONType Type => IONType.Numeric;

    /// <inheritdoc />
    public bool HasBaseValue => m_value is not null;

    /// <inheritdoc />
    public IONType BaseType => m_value?.Type ?? IONType.Numeric;

    /// <inheritdoc />
    public object Value => BaseType switch
    {
        IONType.Bool => ((IONBool)m_value).Value,
        IONType.Float => ((IONFloat)m_value).Value,
        IONType.Int => ((IONInt)m_value).Value,
        IONType.UInt => ((IONUInt)m_value).Value,
        _ => throw InvalidBaseTypeException(BaseType)
    };

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Converts the current ION object into an instance of the specified type.
    /// </summary>
    /// <param name="type">The type to which the current ION object should be converted.</param>
    /// <returns>An instance of the specified type that represents the converted value of the current ION object.</returns>
    public IIONValue Convert(IONType type) => BaseType switch
    {
        IONType.Bool => type switch
        {
            IONType.Bool => m_value,
            IONType.Float => new IONFloat(((IConvertible)m_value).ToSingle(null)),
            IONType.Int => new IONInt(((IConvertible)m_value).ToInt32(null)),
            IONType.UInt => new IONUInt(((IConvertible)m_value).ToUInt32(null)),
            _ => throw InvalidBaseTypeException(type)
        },
        IONType.Float => type switch
        {
            IONType.Bool => new IONBool(((IConvertible)m_value).ToBoolean(null)),
            IONType.Float => m_value,
            IONType.Int => new IONInt(((IConvertible)m_value).ToInt32(null)),
            IONType.UInt => new IONUInt(((IConvertible)m_value).ToUInt32(null)),
            _ => throw InvalidBaseTypeException(type)
        },
        IONType.Int => type switch
        {
            IONType.Bool => new IONBool(((IConvertible)m_value).ToBoolean(null)),
            IONType.Float => new IONFloat(((IConvertible)m_value).ToSingle(null)),
            IONType.Int => m_value,
            IONType.UInt => new IONUInt(((IConvertible)m_value).ToUInt32(null)),
            _ => throw InvalidBaseTypeException(type)
        },
        IONType.UInt => type switch
        {
            IONType.Bool => new IONBool(((IConvertible)m_value).ToBoolean(null)),
            IONType.Float => new IONFloat(((IConvertible)m_value).ToSingle(null)),
            IONType.Int => new IONInt(((IConvertible)m_value).ToInt32(null)),
            IONType.UInt => m_value,
            _ => throw InvalidBaseTypeException(type)
        },
        _ => throw InvalidBaseTypeException(BaseType)
    };

    /// <summary>
    /// Converts the specified <see cref="IIONValue"/> instance to the appropriate numeric array type.
    /// </summary>
    /// <param name="source">The source <see cref="IIONValue"/> instance to be converted.</param>
    /// <param name="destinationType">The target numeric array type.</param>
    /// <returns>The converted <see cref="IIONValue"/> instance.</returns>
    public static IIONValue Convert(IIONValue source, Type destinationType)
    {
        // Convert Scalar Values

        if (source is IONNumeric numeric)
        {
            // A scalar converts only to the four base scalar types; any other destination,
            // including IONNumeric itself, throws.
            if (destinationType == typeof(IONBool))
                return (IONBool)numeric;

            if (destinationType == typeof(IONFloat))
                return (IONFloat)numeric;

            if (destinationType == typeof(IONInt))
                return (IONInt)numeric;

            if (destinationType == typeof(IONUInt))
                return (IONUInt)numeric;

            // Reached for any destination outside the four base scalars, so passing
            // typeof(IONNumeric) for an IONNumeric source throws here rather than returning the
            // source.
            throw InvalidCastException(typeof(IONNumeric), destinationType);
        }

        // Cast to IONNumeric

        if (destinationType == typeof(IONNumeric))
            return source switch
            {
                IONBool boolean => (IONNumeric)boolean,
                IONFloat floatingPoint => (IONNumeric)floatingPoint,
                IONInt integer => (IONNumeric)integer,
                IONUInt unsignedInteger => (IONNumeric)unsignedInteger,
                _ => throw InvalidCastException(source.GetType(), destinationType)
            };

        // Convert Value Arrays

        if (source is IONNumericArray scalarArray)
        {
            // Array conversions mirror the scalar ones and go through the IONNumericArray
            // conversion operators.
            if (destinationType == typeof(IONBoolArray))
                return (IONBoolArray)scalarArray;

            if (destinationType == typeof(IONFloatArray))
                return (IONFloatArray)scalarArray;

            if (destinationType == typeof(IONIntArray))
                return (IONIntArray)scalarArray;

            if (destinationType == typeof(IONUIntArray))
                return (IONUIntArray)scalarArray;

            // As with scalars, an IONNumericArray source with destination IONNumericArray throws
            // here.
            throw InvalidCastException(typeof(IONNumericArray), destinationType);
        }

        // Cast to IONNumericArray

        return destinationType == typeof(IONNumericArray) ? source switch
        {
            IONBoolArray boolArray => (IONNumericArray)boolArray,
            IONFloatArray floatArray => (IONNumericArray)floatArray,
            IONIntArray intArray => (IONNumericArray)intArray,
            IONUIntArray uintArray => (IONNumericArray)uintArray,
            _ => throw InvalidCastException(source.GetType(), destinationType)
        } : source;
    }

    /// <inheritdoc />
    public override string ToString() => m_value.ToString();

    /// <inheritdoc />
    public string ToString(IFormatProvider provider) => ((IConvertible)m_value).ToString(provider);

    /// <inheritdoc />
    public string ToString(string format, IFormatProvider provider) => ((IFormattable)m_value).ToString(format, provider);

    /// <inheritdoc />
    public TypeCode GetTypeCode() =>
        ((IConvertible)m_value).GetTypeCode();

    #endregion

    #region [ ISupportBinaryImage Implementation ]

    /// <inheritdoc />
    public int BinaryLength
    {
        // Throws NullReferenceException for a default instance with no base value.
        get => m_value.BinaryLength;
        set
        {
            // Only fixed-size base values accept a new length; for others the assignment is
            // silently ignored, so callers cannot assume the length changed.
            if (BinaryLength != value && m_value is IIONFixedSizeValue fixedSizeValue)
                fixedSizeValue.BinaryLength = value;
        }
    }

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex) =>
        m_value.GenerateBinaryImage(buffer, startIndex);

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length) =>
        m_value.ParseBinaryImage(buffer, startIndex, length);

    #endregion

    #region [ IConvertible Implementation ]

    /// <summary>
    /// Each conversion defers to the wrapped value's own IConvertible rules, so range checks and
    /// rounding follow the base type, and a default instance throws NullReferenceException.
    /// </summary>
    bool IConvertible.ToBoolean(IFormatProvider provider) =>
        ((IConvertible)m_value).ToBoolean(provider);

    char IConvertible.ToChar(IFormatProvider provider) =>
        ((IConvertible)m_value).ToChar(provider);

    sbyte IConvertible.ToSByte(IFormatProvider provider) =>
        ((IConvertible)m_value).ToSByte(provider);

    byte IConvertible.ToByte(IFormatProvider provider) =>
        ((IConvertible)m_value).ToByte(provider);

    short IConvertible.ToInt16(IFormatProvider provider) =>
        ((IConvertible)m_value).ToInt16(provider);

    ushort IConvertible.ToUInt16(IFormatProvider provider) =>
        ((IConvertible)m_value).ToUInt16(provider);

    int IConvertible.ToInt32(IFormatProvider provider) =>
        ((IConvertible)m_value).ToInt32(provider);

    uint IConvertible.ToUInt32(IFormatProvider provider) =>
        ((IConvertible)m_value).ToUInt32(provider);

    long IConvertible.ToInt64(IFormatProvider provider) =>
        ((IConvertible)m_value).ToInt64(provider);

    ulong IConvertible.ToUInt64(IFormatProvider provider) =>
        ((IConvertible)m_value).ToUInt64(provider);

    float IConvertible.ToSingle(IFormatProvider provider) =>
        ((IConvertible)m_value).ToSingle(provider);

    double IConvertible.ToDouble(IFormatProvider provider) =>
        ((IConvertible)m_value).ToDouble(provider);

    decimal IConvertible.ToDecimal(IFormatProvider provider) =>
        ((IConvertible)m_value).ToDecimal(provider);

    DateTime IConvertible.ToDateTime(IFormatProvider provider) =>
        ((IConvertible)m_value).ToDateTime(provider);

    object IConvertible.ToType(Type conversionType, IFormatProvider provider) =>
        ((IConvertible)m_value).ToType(conversionType, provider);

    #endregion

    #region [ Static ]

    /// <summary>
    /// These static forms exist so they can be passed as method groups to the array Cast helpers.
    /// </summary>
    internal static IONNumeric Convert(bool value) => new(value);

    internal static IONNumeric Convert(IONBool value) => new(value);

    /// <summary>
    /// Goes through Convert so that a value already of the target type is returned without a new
    /// conversion.
    /// </summary>
    internal static bool ConvertBool(IONNumeric value) => (bool)(IONBool)value.Convert(IONType.Bool);

    internal static IONBool ConvertIONBool(IONNumeric value) => (IONBool)value.Convert(IONType.Bool);

    internal static IONNumeric Convert(float value) => new(value);

    internal static IONNumeric Convert(IONFloat value) => new(value);

    internal static float ConvertSingle(IONNumeric value) => (float)(IONFloat)value.Convert(IONType.Float);

    internal static IONFloat ConvertIONFloat(IONNumeric value) => (IONFloat)value.Convert(IONType.Float);

    internal static IONNumeric Convert(int value) => new(value);

    internal static IONNumeric Convert(IONInt value) => new(value);

    internal static int ConvertInt32(IONNumeric value) => (int)(IONInt)value.Convert(IONType.Int);

    internal static IONInt ConvertIONInt(IONNumeric value) => (IONInt)value.Convert(IONType.Int);

    internal static IONNumeric Convert(uint value) => new(value);

    internal static IONNumeric Convert(IONUInt value) => new(value);

    internal static uint ConvertUInt32(IONNumeric value) => (uint)(IONUInt)value.Convert(IONType.UInt);

    internal static IONUInt ConvertIONUInt(IONNumeric value) => (IONUInt)value.Convert(IONType.UInt);

    /// <summary>
    /// The parameter name is always reported as "baseType", even when the invalid value is the
    /// requested target type.
    /// </summary>
    private static ArgumentOutOfRangeException InvalidBaseTypeException(IONType baseType) =>
        new(nameof(baseType), $"Invalid numeric: {baseType}, must be {IONType.Bool}, {IONType.Float}, {IONType.Int}, or {IONType.UInt}");

    /// <summary>
    /// Fully qualified because the static method of the same name would otherwise hide the
    /// exception type.
    /// </summary>
    private static System.InvalidCastException InvalidCastException(Type source, Type destination) =>
        new System.InvalidCastException($"Cannot convert \"{source.Name}\" to \"{destination.Name}\"");

    #endregion
}
