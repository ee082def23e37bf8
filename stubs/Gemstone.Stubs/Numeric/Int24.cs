// Stand-in for the maker's numeric library (Gemstone.Numeric), which no registry serves: 24-bit
// integers and their 3-byte big-endian forms.

namespace Gemstone.Numeric
{
    /// <summary>
    /// A signed 24-bit integer.
    /// </summary>
    public readonly struct Int24(int value)
    {
        // The low 24 bits, sign-extended.
        private readonly int m_value = value << 8 >> 8;

        public static explicit operator int(Int24 value) => value.m_value;

        public static explicit operator Int24(int value) => new(value);

        public override string ToString() => m_value.ToString();
    }

    /// <summary>
    /// An unsigned 24-bit integer.
    /// </summary>
    public readonly struct UInt24(uint value)
    {
        // The low 24 bits.
        private readonly uint m_value = value & 0xFFFFFF;

        public static explicit operator uint(UInt24 value) => value.m_value;

        public static explicit operator UInt24(uint value) => new(value);

        public override string ToString() => m_value.ToString();
    }
}

namespace Gemstone.Numeric.Int24Extensions
{
    /// <summary>
    /// 3-byte big-endian forms of the 24-bit integers.
    /// </summary>
    public static class BigEndian
    {
        public static int CopyBytes(Int24 value, byte[] buffer, int startIndex) => CopyBytes((uint)(int)value, buffer, startIndex);

        public static int CopyBytes(UInt24 value, byte[] buffer, int startIndex) => CopyBytes((uint)value, buffer, startIndex);

        public static Int24 ToInt24(byte[] buffer, int startIndex) => (Int24)(int)ToBits(buffer, startIndex);

        public static UInt24 ToUInt24(byte[] buffer, int startIndex) => (UInt24)ToBits(buffer, startIndex);

        private static int CopyBytes(uint bits, byte[] buffer, int startIndex)
        {
            buffer[startIndex] = (byte)(bits >> 16);
            buffer[startIndex + 1] = (byte)(bits >> 8);
            buffer[startIndex + 2] = (byte)bits;
            return 3;
        }

        private static uint ToBits(byte[] buffer, int startIndex) =>
            (uint)(buffer[startIndex] << 16 | buffer[startIndex + 1] << 8 | buffer[startIndex + 2]);
    }
}

namespace Gemstone.Numeric.EndianExtensions
{
    /// <summary>
    /// Empty placeholder type that holds namespace documentation only: the parts import the
    /// namespace and use nothing from it.
    /// </summary>
    class NamespaceDoc
    {
    }
}
