using System;
using Gemstone.ArrayExtensions;
using Gemstone.Numeric;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents a fixed-size unsigned integer datum, encoded big-endian in its minimal width of 1 to 4 bytes.
/// </summary>
public struct IONUInt : IIONFixedSizeValue
{
    /// <summary>
    /// Specifies the number of bytes used to stored the native value's memory layout when using <see cref="IONUInt"/>.
    /// </summary>
    public const int Size = 4;

    private uint m_value;
    private byte? m_binaryLength;

    /// <summary>
    /// Creates a new instance of <see cref="IONUInt"/>.
    /// </summary>
    /// <param name="value">The integer value of the datum.</param>
    public IONUInt(uint value)
    {
        m_value = value;
        // A new value always starts at its minimal width, for example 255 at one byte and 256 at two.
        m_binaryLength = ComputeBinaryLength(value);
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONUInt"/>.
    /// </summary>
    /// <param name="value">The integer value of the datum.</param>
    public IONUInt(UInt24 value) : this((uint)value)
    {
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONUInt"/>.
    /// </summary>
    /// <param name="value">The integer value of the datum.</param>
    public IONUInt(ushort value) : this((uint)value)
    {
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONUInt"/>.
    /// </summary>
    /// <param name="value">The integer value of the datum.</param>
    public IONUInt(byte value) : this((uint)value)
    {
    }

    /// <summary>
    /// Implicitly casts the specified value as <see cref="IONUInt"/>.
    /// </summary>
    public static implicit operator IONUInt(uint value) => new(value);

    /// <summary>
    /// Implicitly casts the specified value to <see cref="uint"/>.
    /// </summary>
    public static implicit operator uint(IONUInt value) => value.m_value;

    /// <summary>
    /// Implicitly casts the specified value as <see cref="IONUInt"/>.
    /// </summary>
    public static implicit operator IONUInt(UInt24 value) => new(value);

    /// <summary>
    /// Implicitly casts the specified value as <see cref="IONUInt"/>.
    /// </summary>
    public static implicit operator IONUInt(ushort value) => new(value);

    /// <summary>
    /// Implicitly casts the specified value as <see cref="IONUInt"/>.
    /// </summary>
    public static implicit operator IONUInt(byte value) => new(value);

    /// <summary>
    /// Gets the type that best represents the current value.
    /// </summary>
    public IONType Type => IONType.UInt;

    /// <summary>
    /// Gets the value of the datum.
    /// </summary>
    public uint Value => m_value;

    object IIONValue.Value => m_value;

    /// <inheritdoc />
    public override string ToString() => m_value.ToString();

    /// <inheritdoc cref="uint.ToString(IFormatProvider)"/>
    public string ToString(IFormatProvider? provider) => m_value.ToString(provider);

    /// <inheritdoc cref="uint.ToString(string, IFormatProvider)"/>
    public string ToString(string? format, IFormatProvider? provider) => m_value.ToString(format, provider);

    /// <inheritdoc />
    public TypeCode GetTypeCode() => TypeCode.UInt32;

    /// <summary>
    /// Gets or sets the number of bytes the value is encoded in, from its minimal width up to <see cref="Size"/>.
    /// </summary>
    public int BinaryLength
    {
        // An unset length, as in default(IONUInt), is the full four bytes.
        get => m_binaryLength ?? Size;
        set
        {
            if (value > Size)
                throw new ArgumentOutOfRangeException(nameof(value), $"Binary length {value} is larger than {Size}");

            // Zero may take any width, down to none; any other value keeps at least its minimal width.
            if (m_value != 0 && value < ComputeBinaryLength(m_value))
                throw new ArgumentOutOfRangeException(nameof(value), $"Binary length {value} is too small to represent the integer value {m_value}");

            m_binaryLength = (byte)value;
        }
    }

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        if (length == 0)
            return 0;

        buffer.ValidateParameters(startIndex, length);

        switch (length)
        {
            case 1:
                buffer[startIndex] = (byte)m_value;
                break;
            case 2:
                BigEndian.CopyBytes((ushort)m_value, buffer, startIndex);
                break;
            case 3:
                Numeric.Int24Extensions.BigEndian.CopyBytes((UInt24)m_value, buffer, startIndex);
                break;
            case 4:
                BigEndian.CopyBytes(m_value, buffer, startIndex);
                break;
            default:
                throw new InvalidOperationException($"Cannot generate binary image: invalid length ({length:N0}) encountered for {GetType().Name}");
        }

        return length;
    }

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // The stored width decides how many bytes are read, so it must be set before parsing.
        if (length < BinaryLength)
            throw new ArgumentException($"Not enough bytes available to read IONUInt: {length} < {BinaryLength}", nameof(length));

        m_value = BinaryLength switch
        {
            0 => 0,
            1 => buffer[startIndex],
            2 => BigEndian.ToUInt16(buffer, startIndex),
            3 => (uint)Numeric.Int24Extensions.BigEndian.ToUInt24(buffer, startIndex),
            4 => BigEndian.ToUInt32(buffer, startIndex),
            _ => throw new InvalidOperationException($"Cannot parse binary image: invalid length ({BinaryLength:N0}) encountered for {GetType().Name}")
        };

        return BinaryLength;
    }

    /// <summary>
    /// Gets the minimal number of bytes that hold <paramref name="value"/>; zero takes one.
    /// </summary>
    private static byte ComputeBinaryLength(uint value) => value switch
    {
        > 0xFF_FFFF => 4,
        > 0xFFFF => 3,
        > 0xFF => 2,
        _ => 1
    };

    /// <summary>
    /// Gets an <see cref="IONUInt"/> instance with zero value of a specific length.
    /// </summary>
    /// <param name="binaryLength">The desired length of the binary representation.</param>
    public static IONUInt OfLength(int binaryLength) => new() { BinaryLength = binaryLength };

    /// <inheritdoc cref="IConvertible.ToBoolean(IFormatProvider?)"/>
    bool IConvertible.ToBoolean(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToBoolean(provider);
    }

    /// <inheritdoc cref="IConvertible.ToChar(IFormatProvider?)"/>
    char IConvertible.ToChar(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToChar(provider);
    }

    /// <inheritdoc cref="IConvertible.ToSByte(IFormatProvider?)"/>
    sbyte IConvertible.ToSByte(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToSByte(provider);
    }

    /// <inheritdoc cref="IConvertible.ToByte(IFormatProvider?)"/>
    byte IConvertible.ToByte(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToByte(provider);
    }

    /// <inheritdoc cref="IConvertible.ToInt16(IFormatProvider?)"/>
    short IConvertible.ToInt16(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToInt16(provider);
    }

    /// <inheritdoc cref="IConvertible.ToUInt16(IFormatProvider?)"/>
    ushort IConvertible.ToUInt16(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToUInt16(provider);
    }

    /// <inheritdoc cref="IConvertible.ToInt32(IFormatProvider?)"/>
    int IConvertible.ToInt32(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToInt32(provider);
    }

    /// <inheritdoc cref="IConvertible.ToUInt32(IFormatProvider?)"/>
    uint IConvertible.ToUInt32(IFormatProvider? provider)
    {
        return m_value;
    }

    /// <inheritdoc cref="IConvertible.ToInt64(IFormatProvider?)"/>
    long IConvertible.ToInt64(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToInt64(provider);
    }

    /// <inheritdoc cref="IConvertible.ToUInt64(IFormatProvider?)"/>
    ulong IConvertible.ToUInt64(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToUInt64(provider);
    }

    /// <inheritdoc cref="IConvertible.ToSingle(IFormatProvider?)"/>
    float IConvertible.ToSingle(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToSingle(provider);
    }

    /// <inheritdoc cref="IConvertible.ToDouble(IFormatProvider?)"/>
    double IConvertible.ToDouble(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToDouble(provider);
    }

    /// <inheritdoc cref="IConvertible.ToDecimal(IFormatProvider?)"/>
    decimal IConvertible.ToDecimal(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToDecimal(provider);
    }

    /// <inheritdoc cref="IConvertible.ToDateTime(IFormatProvider?)"/>
    DateTime IConvertible.ToDateTime(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToDateTime(provider);
    }

    /// <inheritdoc cref="IConvertible.ToType(Type,IFormatProvider?)"/>
    object IConvertible.ToType(Type conversionType, IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToType(conversionType, provider);
    }

    /// <summary>
    /// These conversions serve as delegates for the array casts.
    /// </summary>
    internal static IONUInt Convert(uint value) => new(value);
    internal static uint Convert(IONUInt value) => value.m_value;
}
