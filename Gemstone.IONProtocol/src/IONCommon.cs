using System.Buffers.Binary;

namespace Gemstone.IONProtocol;

/// <summary>
/// Reads and writes the fixed-width fields of ION messages, advancing an index, in big-endian or
/// little-endian order as the message's encoding requires.
/// </summary>
public static class IONCommon
{
    /// <summary>
    /// Writes <paramref name="value"/> at <paramref name="index"/> and advances it.
    /// </summary>
    public static void CopyBytes(ushort value, byte[] buffer, ref int index, bool bigEndian)
    {
        if (bigEndian)
            BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(index), value);
        else
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(index), value);

        index += sizeof(ushort);
    }

    /// <summary>
    /// Writes <paramref name="value"/> at <paramref name="index"/> and advances it.
    /// </summary>
    public static void CopyBytes(uint value, byte[] buffer, ref int index, bool bigEndian)
    {
        if (bigEndian)
            BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(index), value);
        else
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(index), value);

        index += sizeof(uint);
    }

    /// <summary>
    /// Reads a 16-bit value at <paramref name="index"/> and advances it.
    /// </summary>
    public static ushort ParseUInt16(byte[] buffer, ref int index, bool bigEndian)
    {
        ushort value = bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(index)) : BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(index));
        index += sizeof(ushort);
        return value;
    }

    /// <summary>
    /// Reads a 32-bit value at <paramref name="index"/> and advances it.
    /// </summary>
    public static uint ParseUInt32(byte[] buffer, ref int index, bool bigEndian)
    {
        uint value = bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(index)) : BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(index));
        index += sizeof(uint);
        return value;
    }
}
