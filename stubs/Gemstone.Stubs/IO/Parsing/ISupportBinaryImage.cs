// Stand-in for the maker's IO library (Gemstone.IO.Parsing), which no registry serves.

namespace Gemstone.IO.Parsing;

/// <summary>
/// A type that is written to and read from a binary image.
/// </summary>
public interface ISupportBinaryImage
{
    /// <summary>
    /// Gets the number of bytes the binary image takes.
    /// </summary>
    int BinaryLength { get; }

    /// <summary>
    /// Writes the binary image at <paramref name="startIndex"/>; gives the number of bytes written.
    /// </summary>
    int GenerateBinaryImage(byte[] buffer, int startIndex);

    /// <summary>
    /// Reads the binary image from <paramref name="length"/> bytes at <paramref name="startIndex"/>; gives the number of bytes used.
    /// </summary>
    int ParseBinaryImage(byte[] buffer, int startIndex, int length);
}
