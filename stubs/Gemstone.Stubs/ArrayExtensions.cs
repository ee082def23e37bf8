// Stand-in for the maker's array extensions (Gemstone.ArrayExtensions), which no registry serves.

namespace Gemstone.ArrayExtensions;

/// <summary>
/// Array helpers.
/// </summary>
public static class ArrayExtensions
{
    /// <summary>
    /// Checks that <paramref name="length"/> items from <paramref name="startIndex"/> lie within the
    /// array; a zero length at the very end is valid.
    /// </summary>
    /// <exception cref="ArgumentNullException">The array is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The start or length is negative, or the range runs past the end.</exception>
    public static void ValidateParameters<T>(this T[]? array, int startIndex, int length)
    {
        ArgumentNullException.ThrowIfNull(array);
        ArgumentOutOfRangeException.ThrowIfNegative(startIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(length);

        if (startIndex + length > array.Length)
            throw new ArgumentOutOfRangeException(nameof(length), $"Range of {length} items from index {startIndex} exceeds array length {array.Length}");
    }

    /// <summary>
    /// Gives the index at which <paramref name="sequence"/> starts, looking at the
    /// <paramref name="length"/> start positions from <paramref name="startIndex"/>; -1 when it is not there.
    /// </summary>
    public static int IndexOfSequence<T>(this T[] array, T[] sequence, int startIndex, int length) where T : IEquatable<T>
    {
        int end = Math.Min(startIndex + length, array.Length - sequence.Length + 1);

        for (int i = startIndex; i < end; i++)
        {
            if (array.AsSpan(i, sequence.Length).SequenceEqual(sequence))
                return i;
        }

        return -1;
    }
}
