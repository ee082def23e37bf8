using System;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;
using Gemstone.Numeric;
using Gemstone.Numeric.EndianExtensions;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents a fixed-size integer datum.
/// </summary>
public struct IONInt : IIONFixedSizeValue
{
    /// <summary>
    /// Specifies the number of bytes used to stored the native value's memory layout when using <see cref="IONInt"/>.
    /// </summary>
    public const int Size = 4;

    private int m_value;
    private byte? m_binaryLength;

    /// <summary>
    /// Creates a new instance of <see cref="IONInt"/>.
    /// </summary>
    /// <param name="value">The integer value of the datum.</param>
    public IONInt(int value)
    {
        m_value = value;
        // A new value always starts at its minimal signed width. For example, 127 starts at one
        // byte and 128 at two.
        m_binaryLength = ComputeBinaryLength(value);
    }

    /// <summary>
    /// Creates a new instance of <see cref="IONInt"/>.
    /// </summary>
    /// <param name="value">The datum to copy.</param>
    public IONInt(IONInt value)
    {
        m_value = value.m_value;
        m_binaryLength = value.m_binaryLength;
    }

    /// <summary>
    /// Implicitly casts the specified value as <see cref="IONInt"/>.
    /// </summary>
    /// <param name="value">The value of the desired <see cref="IONInt"/>.</param>
    /// <returns>The <see cref="IONInt"/> with value <paramref name="value"/>.</returns>
    public static implicit operator IONInt(int value)
    {
        return new IONInt(value);
    }

    /// <summary>
    /// Implicitly casts the specified value to <see cref="int"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONInt"/> whose <see cref="int"/> value is desired.</param>
    /// <returns>The value of <paramref name="value"/> as an <see cref="int"/>.</returns>
    public static implicit operator int(IONInt value)
    {
        return value.m_value;
    }

    /// <summary>
    /// Implicitly casts the specified value as <see cref="IONInt"/>.
    /// </summary>
    /// <param name="value">The value of the desired <see cref="IONInt"/>.</param>
    /// <returns>The <see cref="IONInt"/> with value <paramref name="value"/>.</returns>
    public static implicit operator IONInt(Int24 value)
    {
        return new IONInt((int)value);
    }

    /// <summary>
    /// Implicitly casts the specified value as <see cref="IONInt"/>.
    /// </summary>
    /// <param name="value">The value of the desired <see cref="IONInt"/>.</param>
    /// <returns>The <see cref="IONInt"/> with value <paramref name="value"/>.</returns>
    public static implicit operator IONInt(short value)
    {
        return new IONInt((int)value);
    }

    /// <summary>
    /// Implicitly casts the specified value to the <see cref="IONInt"/> equivalent of <paramref name="value"/>.
    /// </summary>
    /// <param name="value">The value of the desired <see cref="IONInt"/>.</param>
    /// <returns>The <see cref="IONInt"/> with value <paramref name="value"/>.</returns>
    public static implicit operator IONInt(sbyte value)
    {
        return new IONInt((int)value);
    }

    /// <summary>
    /// Gets the type that best represents the current value.
    /// </summary>
    public IONType Type => IONType.Int;

    /// <summary>
    /// Gets the value of the datum.
    /// </summary>
    public int Value => m_value;

    object IIONValue.Value => m_value;

    /// <summary>
    /// Gets the string representation of the datum.
    /// </summary>
    /// <returns>The string representation of the datum.</returns>
    public override string ToString()
    {
        return m_value.ToString();
    }

    /// <summary>
    /// Gets the string representation of the datum.
    /// </summary>
    /// <param name="provider">An object that supplies culture-specific formatting information.</param>
    /// <returns>The string representation of the datum.</returns>
    public string ToString(IFormatProvider provider)
    {
        return m_value.ToString(provider);
    }

    /// <summary>
    /// Gets the string representation of the datum.
    /// </summary>
    /// <param name="format">A numeric format string.</param>
    /// <param name="provider">An object that supplies culture-specific formatting information.</param>
    /// <returns>The string representation of the datum.</returns>
    public string ToString(string? format, IFormatProvider? provider)
    {
        return m_value.ToString(format, provider);
    }

    /// <summary>
    /// Gets the type code of the datum.
    /// </summary>
    /// <returns>The type code of the datum: <see cref="TypeCode.Int32"/>.</returns>
    public TypeCode GetTypeCode()
    {
        return TypeCode.Int32;
    }

    /// <summary>
    /// Conciliates and returns the length of the binary image represented by this datum.
    /// </summary>
    /// <remarks>
    /// Implementors of this interface must be able to reconcile a datum's <see cref="BinaryLength"/> with its
    /// <see cref="Value"/> and vice-versa.
    /// </remarks>
    public int BinaryLength
    {
        // An unset length, as in default(IONInt), falls back to the full four bytes rather than
        // the minimal width.
        get => m_binaryLength ?? Size;
        set
        {
            if (value > Size)
                throw new ArgumentOutOfRangeException(nameof(value), $"Binary length {value} is larger than {Size}");
            // A zero value is exempt, so zero may be given any length from 0 up to Size, including
            // zero bytes. A nonzero value must keep at least its minimal signed width, or writing
            // it would truncate it. A negative length passes both checks and is only rejected
            // later, when the datum is written or parsed.
            if (m_value != 0 && value < ComputeBinaryLength(m_value))
                throw new ArgumentOutOfRangeException(nameof(value), $"Binary length {value} " +
                                                                     $"is too small to represent the integer value {m_value}");
            // The stored length changes only how the value is written or read, never the value
            // itself.
            m_binaryLength = (byte)value;
        }
    }

    /// <summary>
    /// Generates a binary image from this datum.
    /// </summary>
    /// <param name="buffer">The buffer that will receive the generated binary image.</param>
    /// <param name="startIndex">Offset index into <paramref name="buffer"/> that marks the start of writeable data.</param>
    /// <returns>Total number of bytes written to the binary <paramref name="buffer"/>.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // A length of zero writes nothing and never touches the buffer, so an empty or null buffer
        // is accepted in that case.
        if (length == 0)
            return 0;

        buffer.ValidateParameters(startIndex, length);

        switch (length)
        {
            case 1:
                // The double cast keeps the low byte of the two's-complement value. For example,
                // -1 becomes 0xFF. The setter has already ensured the value fits.
                buffer[startIndex] = (byte)(sbyte)m_value;
                break;
            case 2:
                BigEndian.CopyBytes((short)m_value, buffer, startIndex);
                break;
            case 3:
                // Three bytes have no standard integer type, so the Int24 big-endian helper writes
                // the low 24 bits.
                Numeric.Int24Extensions.BigEndian.CopyBytes((Int24)m_value, buffer, startIndex);
                break;
            case 4:
                BigEndian.CopyBytes(m_value, buffer, startIndex);
                break;
            default:
                throw new InvalidOperationException(
                    $"Cannot generate binary image: invalid length ({length:N0}) encountered for {GetType().Name}");
        }

        return length;
    }

    /// <summary>
    /// Parses the bytes in <paramref name="buffer"/> to produce this datum.
    /// </summary>
    /// <param name="buffer">The array of bytes to parse.</param>
    /// <param name="startIndex">The index of the first byte to parse in <paramref name="buffer"/>.</param>
    /// <param name="length">The number of bytes available in <paramref name="buffer"/>.</param>
    /// <returns>The number of bytes from <paramref name="buffer"/> used to derive the value of this datum.</returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="length"/> is less than <see cref="BinaryLength"/>.
    /// </exception>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // The stored BinaryLength, not the available length, decides how many bytes are consumed.
        // Callers must set the expected width before parsing, because any extra bytes are left
        // unread.
        if (length < BinaryLength)
            throw new ArgumentException($"Not enough bytes available to read IONInt: {length} < {BinaryLength}", nameof(length));

        // Each width is sign-extended to int, so 0xFF read at width 1 yields -1, not 255. A width
        // of zero yields zero without reading the buffer.
        m_value = BinaryLength switch
        {
            0 => 0,
            1 => (sbyte)buffer[startIndex],
            2 => BigEndian.ToInt16(buffer, startIndex),
            3 => (int)Numeric.Int24Extensions.BigEndian.ToInt24(buffer, startIndex),
            4 => BigEndian.ToInt32(buffer, startIndex),
            _ => throw new InvalidOperationException($"Cannot parse binary image: " +
                                                     $"invalid length ({BinaryLength:N0}) encountered for {GetType().Name}")
        };

        // Only the declared width is consumed, so callers can advance their offset by this value.
        return BinaryLength;
    }

    /// <summary>
    /// Gets the length of the binary representation of the specified <paramref name="value"/>.
    /// </summary>
    /// <param name="value">The value of a prospective integer.</param>
    /// <returns>The length of the binary representation of the specified <paramref name="value"/>.</returns>
    private static byte ComputeBinaryLength(int value)
    {
        // Mapping a negative value to its bitwise complement lets one set of masks serve both
        // signs, because a negative number needs as many bytes as its complement. For example,
        // -129 becomes 128, which needs two bytes, while -128 becomes 127, which fits in one.
        uint test = (uint)(value >= 0 ? value : ~value);
        // Any bit set at or above bit 23 means the value lies outside the signed 24-bit range of
        // -8388608 to 8388607, so all four bytes are needed.
        if ((test & 0xff80_0000) > 0)
            return 4;
        // Any bit set at or above bit 15 means the value lies outside the signed 16-bit range but
        // fits in 24 bits. For example, 40000 needs three bytes.
        if ((test & 0xffff_8000) > 0)
            return 3;
        // Any bit set at or above bit 7 means the value lies outside -128 to 127, so two bytes are
        // needed.
        if ((test & 0xffff_ff80) > 0)
            return 2;
        // Zero also lands here, so a constructed zero reports one byte, while a default struct
        // reports Size because its length is unset.
        return 1;
    }

    /// <summary>
    /// Gets an <see cref="IONInt"/> instance with zero value of a specific length.
    /// </summary>
    /// <param name="binaryLength">The desired length of the binary representation of the <see cref="IONInt"/> instance.</param>
    /// <returns>An <see cref="IONInt"/> instance with zero value of a specific length.</returns>
    public static IONInt OfLength(int binaryLength)
    {
        // Because the value starts at zero, any length up to Size is accepted here. The result
        // carries a fixed width for later parsing.
        return new IONInt { BinaryLength = binaryLength };
    }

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
        // This returns the value directly because no conversion is needed for the native type.
        return m_value;
    }

    /// <inheritdoc cref="IConvertible.ToUInt32(IFormatProvider?)"/>
    uint IConvertible.ToUInt32(IFormatProvider? provider)
    {
        return ((IConvertible)m_value).ToUInt32(provider);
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
    /// These conversions serve as delegates for the array casts, which avoids lambdas at each call
    /// site.
    /// </summary>
    internal static IONInt Convert(int value) => new(value);
    internal static int Convert(IONInt value) => value.m_value;
}
