using System;
using System.Globalization;
using Gemstone.ArrayExtensions;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an IONS float.
/// </summary>
public struct IONFloat : IIONFixedSizeValue
{
    #region [ Members ]

    /// <summary>
    /// Defines the fixed size for the <see cref="IONFloat"/>.
    /// </summary>
    public const int Size = 4;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Constructs a new instance of the <see cref="IONFloat"/> class.
    /// </summary>
    /// <param name="value">The initial value of the float.</param>
    public IONFloat(float value)
    {
        m_value = value;
        m_zeroWidth = false;
    }

    /// <summary>
    /// Constructs a copy of the <see cref="IONFloat"/> class.
    /// </summary>
    /// <param name="value">The <see cref="IONFloat"/> to copy.</param>
    public IONFloat(IONFloat value)
    {
        m_value = value.m_value;
        m_zeroWidth = value.m_zeroWidth;
    }

    #endregion

    #region [ Operators ]

    /// <summary>
    /// Converts a <see cref="float"/> into an <see cref="IONFloat"/>.
    /// </summary>
    /// <param name="value">The value of the float.</param>
    public static implicit operator IONFloat(float value) => new(value);

    /// <summary>
    /// Converts an <see cref="IONFloat"/> into a <see cref="float"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONFloat"/> value to be converted.</param>
    public static implicit operator float(IONFloat value) => value.m_value;

    #endregion
    
    #region [ Properties ]

    /// <inheritdoc />
    public IONType Type => IONType.Float;

    /// <summary>
    /// Gets the value associated with the instance.
    /// </summary>
    public float Value => m_value;

    object? IIONValue.Value => m_value;

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Converts the value of the IONFloat to its equivalent string representation using invariant culture.
    /// </summary>
    public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts the value of the IONFloat to its equivalent string representation using the specified provider.
    /// </summary>
    /// <param name="provider">The IFormatProvider to use when converting.</param>
    public string ToString(IFormatProvider provider) => m_value.ToString(provider);

    /// <summary>
    /// Converts the value of IONFloat to its equivalent string representation in the specified format and provider.
    /// </summary>
    public string ToString(string format, IFormatProvider provider) => m_value.ToString(format, provider);

    /// <summary>
    /// Returns the type code for the <see cref="IONFloat"/> instance.
    /// </summary>
    /// <returns>TypeCode.Single</returns>
    public TypeCode GetTypeCode() => TypeCode.Single;

    #endregion
    
    #region [ IIONFixedSizeValue Implementation ]

    /// <summary>
    /// Gets or sets the fixed size of the <see cref="IONFloat"/>.
    /// </summary>
    /// <remarks>
    /// A float is fixed size and can either be <see cref="Size"/> bytes or zero bytes.
    /// </remarks>
    public int BinaryLength
    {
        get => m_zeroWidth ? 0 : Size;
        set
        {
            switch (value)
            {
                case > Size:
                    throw new ArgumentOutOfRangeException(nameof(value), $"Binary length {value} is larger than {Size}");
                // A width below 4 is accepted only for a zero value, since a zero-width float
                // encodes no bytes and parses back as 0.
                case < Size when m_value != 0.0F:
                    throw new ArgumentOutOfRangeException(nameof(value), $"Binary length {value} is too small to represent the float value {m_value}");
                // Only 0 or 4 bytes are valid widths; anything between 1 and 3 is rejected even
                // for a zero value.
                case 0 or Size:
                    m_zeroWidth = value == 0;
                    break;
                default:
                    throw new ArgumentException($"Binary length {value} is invalid; it must be 0 or {Size}", nameof(value));
            }
        }
    }

    /// <summary>
    /// Generates the <see cref="IONFloat"/> as a binary image (i.e., serialize to a binary buffer).
    /// </summary>
    /// <param name="buffer">Target buffer to receive binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin writing.</param>
    /// <returns>
    /// The number of bytes written into the <paramref name="buffer"/> during code generation.
    /// </returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Zero-width floats write nothing and skip buffer validation, so an empty or full buffer
        // is accepted at any index.
        if (length == 0)
            return 0;

        buffer.ValidateParameters(startIndex, length);

        BigEndian.CopyBytes(m_value, buffer, startIndex);
        return length;
    }

    /// <summary>
    /// Parses the <see cref="IONFloat"/> from a binary image (i.e., deserialize from a binary buffer).
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into buffer to begin parsing.</param>
    /// <param name="length">Valid number of bytes within buffer to begin parsing.</param>
    /// <returns>
    /// The number of bytes used during the parsing of the binary <paramref name="buffer"/>.
    /// </returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < BinaryLength)
            throw new ArgumentException($"Not enough bytes available to read {nameof(IONFloat)}: {length} < {BinaryLength}", nameof(length));

        // A zero-width float consumes no bytes and reads as 0. This lets streams with a zero
        // length descriptor round-trip.
        m_value = m_zeroWidth ? 0 : BigEndian.ToSingle(buffer, startIndex);
        return BinaryLength;
    }

    #endregion

    #region [ Static ]

    /// <summary>
    /// Creates a new <see cref="IONFloat"/> from the specified binary length.
    /// </summary>
    /// <param name="binaryLength">The new binary length.</param>
    /// <returns>A new <see cref="IONFloat"/>.</returns>
    public static IONFloat OfLength(int binaryLength) => new() { BinaryLength = binaryLength };

    #region IConvertible

    bool IConvertible.ToBoolean(IFormatProvider provider) => ((IConvertible)m_value).ToBoolean(provider);

    char IConvertible.ToChar(IFormatProvider provider) => ((IConvertible)m_value).ToChar(provider);

    sbyte IConvertible.ToSByte(IFormatProvider provider) => ((IConvertible)m_value).ToSByte(provider);

    byte IConvertible.ToByte(IFormatProvider provider) => ((IConvertible)m_value).ToByte(provider);

    short IConvertible.ToInt16(IFormatProvider provider) => ((IConvertible)m_value).ToInt16(provider);

    ushort IConvertible.ToUInt16(IFormatProvider provider) => ((IConvertible)m_value).ToUInt16(provider);

    int IConvertible.ToInt32(IFormatProvider provider) => ((IConvertible)m_value).ToInt32(provider);

    uint IConvertible.ToUInt32(IFormatProvider provider) => ((IConvertible)m_value).ToUInt32(provider);

    long IConvertible.ToInt64(IFormatProvider provider) => ((IConvertible)m_value).ToInt64(provider);

    ulong IConvertible.ToUInt64(IFormatProvider provider) => ((IConvertible)m_value).ToUInt64(provider);

    float IConvertible.ToSingle(IFormatProvider provider) => ((IConvertible)m_value).ToSingle(provider);

    double IConvertible.ToDouble(IFormatProvider provider) => ((IConvertible)m_value).ToDouble(provider);

    decimal IConvertible.ToDecimal(IFormatProvider provider) => ((IConvertible)m_value).ToDecimal(provider);
    
    DateTime IConvertible.ToDateTime(IFormatProvider provider) => ((IConvertible)m_value).ToDateTime(provider);

    object IConvertible.ToType(Type conversionType, IFormatProvider provider) => ((IConvertible)m_value).ToType(conversionType, provider);

    #endregion

    #endregion

    #region [ Internal ]

    /// <summary>
    /// Converts a <see cref="float"/> to an <see cref="IONFloat"/>.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    internal static IONFloat Convert(float value) => new(value);

    /// <summary>
    /// Converts an <see cref="IONFloat"/> to a <see cref="float"/>.
    /// </summary>
    /// <param name="value">The value to convert.</param>
    internal static float Convert(IONFloat value) => value.m_value;

    #endregion

    #region [ IIONValue Implementation ]

    private float m_value;
    private bool m_zeroWidth;

    #endregion
}
