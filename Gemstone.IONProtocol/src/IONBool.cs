using System;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an ION boolean. Its value travels in the key flags of its <see cref="IONDataStream"/>,
/// so its binary image is empty.
/// </summary>
public readonly struct IONBool : IIONNativeType
{
    private readonly bool m_value;

    /// <summary>
    /// Creates a new <see cref="IONBool"/>.
    /// </summary>
    /// <param name="value">The value of the boolean.</param>
    public IONBool(bool value) => m_value = value;

    /// <summary>
    /// Converts a <see cref="bool"/> into an <see cref="IONBool"/>.
    /// </summary>
    public static implicit operator IONBool(bool value) => new(value);

    /// <summary>
    /// Converts an <see cref="IONBool"/> into a <see cref="bool"/>.
    /// </summary>
    public static implicit operator bool(IONBool value) => value.m_value;

    /// <inheritdoc />
    public IONType Type => IONType.Bool;

    /// <summary>
    /// Gets the value of the boolean.
    /// </summary>
    public bool Value => m_value;

    object IIONValue.Value => m_value;

    /// <inheritdoc />
    public int BinaryLength => 0;

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex) => 0;

    /// <summary>
    /// Reads nothing: the value was set from the key flags when the boolean was constructed.
    /// </summary>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length) => 0;

    /// <inheritdoc />
    public override string ToString() => m_value.ToString();

    /// <inheritdoc cref="bool.ToString(IFormatProvider)"/>
    public string ToString(IFormatProvider? provider) => m_value.ToString(provider);

    /// <inheritdoc />
    public string ToString(string? format, IFormatProvider? formatProvider) => m_value.ToString(formatProvider);

    /// <inheritdoc />
    public TypeCode GetTypeCode() => TypeCode.Boolean;

    #region [ IConvertible Implementation ]

    bool IConvertible.ToBoolean(IFormatProvider? provider) => m_value;

    char IConvertible.ToChar(IFormatProvider? provider) => ((IConvertible)m_value).ToChar(provider);

    sbyte IConvertible.ToSByte(IFormatProvider? provider) => ((IConvertible)m_value).ToSByte(provider);

    byte IConvertible.ToByte(IFormatProvider? provider) => ((IConvertible)m_value).ToByte(provider);

    short IConvertible.ToInt16(IFormatProvider? provider) => ((IConvertible)m_value).ToInt16(provider);

    ushort IConvertible.ToUInt16(IFormatProvider? provider) => ((IConvertible)m_value).ToUInt16(provider);

    int IConvertible.ToInt32(IFormatProvider? provider) => ((IConvertible)m_value).ToInt32(provider);

    uint IConvertible.ToUInt32(IFormatProvider? provider) => ((IConvertible)m_value).ToUInt32(provider);

    long IConvertible.ToInt64(IFormatProvider? provider) => ((IConvertible)m_value).ToInt64(provider);

    ulong IConvertible.ToUInt64(IFormatProvider? provider) => ((IConvertible)m_value).ToUInt64(provider);

    float IConvertible.ToSingle(IFormatProvider? provider) => ((IConvertible)m_value).ToSingle(provider);

    double IConvertible.ToDouble(IFormatProvider? provider) => ((IConvertible)m_value).ToDouble(provider);

    decimal IConvertible.ToDecimal(IFormatProvider? provider) => ((IConvertible)m_value).ToDecimal(provider);

    DateTime IConvertible.ToDateTime(IFormatProvider? provider) => ((IConvertible)m_value).ToDateTime(provider);

    object IConvertible.ToType(Type conversionType, IFormatProvider? provider) => ((IConvertible)m_value).ToType(conversionType, provider);

    #endregion

    /// <summary>
    /// These conversions serve as delegates for the array casts.
    /// </summary>
    internal static IONBool Convert(bool value) => new(value);

    internal static bool Convert(IONBool value) => value.m_value;
}
