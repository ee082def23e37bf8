using System;
using System.Text;
using Gemstone.ArrayExtensions;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an ION string of ASCII bytes.
/// </summary>
public class IONString : IIONValue
{
    private byte[] m_bytes;

    /// <summary>
    /// Creates an empty <see cref="IONString"/>.
    /// </summary>
    public IONString() => m_bytes = [];

    /// <summary>
    /// Creates an <see cref="IONString"/> of <paramref name="length"/> characters, to be parsed.
    /// </summary>
    /// <param name="length">The number of characters.</param>
    public IONString(int length) => m_bytes = new byte[length];

    /// <summary>
    /// Creates an <see cref="IONString"/> holding <paramref name="value"/>.
    /// </summary>
    /// <param name="value">The text, in ASCII.</param>
    public IONString(string value) => m_bytes = Encoding.ASCII.GetBytes(value);

    /// <inheritdoc />
    public IONType Type => IONType.String;

    /// <summary>
    /// Gets the text.
    /// </summary>
    public string Value => Encoding.ASCII.GetString(m_bytes);

    object IIONValue.Value => Value;

    /// <summary>
    /// Gets the number of characters, one byte each.
    /// </summary>
    public int BinaryLength => m_bytes.Length;

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, m_bytes.Length);
        Buffer.BlockCopy(m_bytes, 0, buffer, startIndex, m_bytes.Length);
        return m_bytes.Length;
    }

    /// <summary>
    /// Reads as many characters as the string was created with.
    /// </summary>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < m_bytes.Length)
            throw new ArgumentException($"Not enough bytes available to read {nameof(IONString)}: {length} < {m_bytes.Length}", nameof(length));

        Buffer.BlockCopy(buffer, startIndex, m_bytes, 0, m_bytes.Length);
        return m_bytes.Length;
    }

    /// <inheritdoc />
    public override string ToString() => Value;
}
