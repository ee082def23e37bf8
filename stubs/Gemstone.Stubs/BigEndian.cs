// Stand-in for the maker's core library (Gemstone.BigEndian), which no registry serves: the
// big-endian conversions the parts call.

using System.Buffers.Binary;

namespace Gemstone;

/// <summary>
/// Converts values to and from big-endian bytes.
/// </summary>
public static class BigEndian
{
    public static byte[] GetBytes(ushort value)
    {
        byte[] buffer = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(buffer, value);
        return buffer;
    }

    public static byte[] GetBytes(uint value)
    {
        byte[] buffer = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        return buffer;
    }

    public static byte[] GetBytes(ulong value)
    {
        byte[] buffer = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(buffer, value);
        return buffer;
    }

    public static short ToInt16(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt16BigEndian(buffer.AsSpan(startIndex));

    public static ushort ToUInt16(byte[] buffer, int startIndex) => BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(startIndex));

    public static int ToInt32(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(startIndex));

    public static uint ToUInt32(byte[] buffer, int startIndex) => BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(startIndex));

    public static ulong ToUInt64(byte[] buffer, int startIndex) => BinaryPrimitives.ReadUInt64BigEndian(buffer.AsSpan(startIndex));

    public static float ToSingle(byte[] buffer, int startIndex) => BinaryPrimitives.ReadSingleBigEndian(buffer.AsSpan(startIndex));

    /// <summary>
    /// Writes the value's bytes, big-endian, at <paramref name="startIndex"/>; gives the number written.
    /// </summary>
    public static int CopyBytes(short value, byte[] buffer, int startIndex)
    {
        BinaryPrimitives.WriteInt16BigEndian(buffer.AsSpan(startIndex), value);
        return 2;
    }

    public static int CopyBytes(ushort value, byte[] buffer, int startIndex)
    {
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(startIndex), value);
        return 2;
    }

    public static int CopyBytes(int value, byte[] buffer, int startIndex)
    {
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(startIndex), value);
        return 4;
    }

    public static int CopyBytes(uint value, byte[] buffer, int startIndex)
    {
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(startIndex), value);
        return 4;
    }

    public static int CopyBytes(float value, byte[] buffer, int startIndex)
    {
        BinaryPrimitives.WriteSingleBigEndian(buffer.AsSpan(startIndex), value);
        return 4;
    }
}
