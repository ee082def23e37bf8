// Stand-in for the maker's word extensions (Gemstone.WordExtensions), which no registry serves.

namespace Gemstone.WordExtensions;

/// <summary>
/// Bit helpers.
/// </summary>
public static class WordExtensions
{
    /// <summary>Gives the byte's high four bits, shifted down.</summary>
    public static byte HighNibble(this byte value) => (byte)(value >> 4);

    /// <summary>Gives the byte's low four bits.</summary>
    public static byte LowNibble(this byte value) => (byte)(value & 0x0F);
}
