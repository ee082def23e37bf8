using System;
using Gemstone.ArrayExtensions;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an ION character: one ASCII byte, or none for a zero-width character.
/// </summary>
public struct IONChar : IIONValue
{
    private char m_value;
    private bool m_zeroWidth;

    /// <summary>
    /// Creates a new <see cref="IONChar"/>.
    /// </summary>
    /// <param name="value">The character.</param>
    public IONChar(char value)
    {
        m_value = value;
        m_zeroWidth = false;
    }

    /// <inheritdoc />
    public IONType Type => IONType.Char;

    /// <summary>
    /// Gets the character.
    /// </summary>
    public char Value => m_value;

    object IIONValue.Value => m_value;

    /// <summary>
    /// Gets the number of bytes the character is encoded in: 1, or 0 for a zero-width character.
    /// </summary>
    public int BinaryLength => m_zeroWidth ? 0 : 1;

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        if (m_zeroWidth)
            return 0;

        buffer.ValidateParameters(startIndex, 1);
        buffer[startIndex] = (byte)m_value;
        return 1;
    }

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (m_zeroWidth)
            return 0;

        if (length < 1)
            throw new ArgumentException($"Not enough bytes available to read {nameof(IONChar)}: {length} < 1", nameof(length));

        m_value = (char)buffer[startIndex];
        return 1;
    }

    /// <inheritdoc />
    public override string ToString() => m_zeroWidth ? string.Empty : m_value.ToString();

    /// <summary>
    /// Creates a new <see cref="IONChar"/> of the specified binary length, 0 or 1.
    /// </summary>
    /// <param name="binaryLength">The binary length.</param>
    public static IONChar OfLength(int binaryLength) => binaryLength switch
    {
        0 => new IONChar { m_zeroWidth = true },
        1 => new IONChar(),
        _ => throw new ArgumentOutOfRangeException(nameof(binaryLength), $"Binary length {binaryLength} is invalid; it must be 0 or 1")
    };
}
