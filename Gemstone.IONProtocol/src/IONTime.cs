using System;
using Gemstone.ArrayExtensions;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an ION time in UTC.
/// </summary>
/// <remarks>
/// The encoding is chosen here: the seconds since 1970-01-01 as a 4-byte big-endian unsigned
/// integer, followed, in the full 8-byte form, by the nanoseconds of that second likewise.
/// </remarks>
public struct IONTime : IIONValue
{
    /// <summary>
    /// Defines the full binary length of an <see cref="IONTime"/>.
    /// </summary>
    public const int Size = 8;

    private DateTime m_value;
    private bool m_secondsOnly;

    /// <summary>
    /// Creates a new <see cref="IONTime"/>.
    /// </summary>
    /// <param name="value">The time, taken as UTC.</param>
    public IONTime(DateTime value)
    {
        m_value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
        m_secondsOnly = false;
    }

    /// <inheritdoc />
    public IONType Type => IONType.Time;

    /// <summary>
    /// Gets the time in UTC.
    /// </summary>
    public DateTime Value => m_value == default ? DateTime.UnixEpoch : m_value;

    object IIONValue.Value => Value;

    /// <summary>
    /// Gets the number of bytes the time is encoded in: 8, or 4 for whole seconds.
    /// </summary>
    public int BinaryLength => m_secondsOnly ? 4 : Size;

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        TimeSpan sinceEpoch = Value - DateTime.UnixEpoch;
        long seconds = (long)Math.Floor(sinceEpoch.TotalSeconds);
        BigEndian.CopyBytes((uint)seconds, buffer, startIndex);

        if (length == Size)
            BigEndian.CopyBytes((uint)((sinceEpoch.Ticks - seconds * TimeSpan.TicksPerSecond) * 100), buffer, startIndex + 4);

        return length;
    }

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < BinaryLength)
            throw new ArgumentException($"Not enough bytes available to read {nameof(IONTime)}: {length} < {BinaryLength}", nameof(length));

        long ticks = BigEndian.ToUInt32(buffer, startIndex) * TimeSpan.TicksPerSecond;

        if (BinaryLength == Size)
            ticks += BigEndian.ToUInt32(buffer, startIndex + 4) / 100;

        m_value = DateTime.UnixEpoch.AddTicks(ticks);
        return BinaryLength;
    }

    /// <inheritdoc />
    public override string ToString() => Value.ToString("yyyy-MM-dd HH:mm:ss.fffffff");

    /// <summary>
    /// Creates a new <see cref="IONTime"/> of the specified binary length, 4 or 8.
    /// </summary>
    /// <param name="binaryLength">The binary length.</param>
    public static IONTime OfLength(int binaryLength) => binaryLength switch
    {
        4 => new IONTime { m_secondsOnly = true },
        Size => new IONTime(),
        _ => throw new ArgumentOutOfRangeException(nameof(binaryLength), $"Binary length {binaryLength} is invalid; it must be 4 or {Size}")
    };
}
