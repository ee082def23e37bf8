using System.Collections.Generic;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents an array of <see cref="IONAlarm"/>.
/// </summary>
public class IONAlarmArray : IONStructureTypeArrayBase<IONAlarm>
{
    /// <summary>
    /// Creates a new array of a given length.
    /// </summary>
    /// <param name="length">Length of the array to create.</param>
    public IONAlarmArray(int length) : base(length) { }
    /// <summary>
    /// Creates a new array with the elements in <paramref name="value"/>.
    /// </summary>
    /// <param name="value">Value to create the array with.</param>
    public IONAlarmArray(IReadOnlyList<IONAlarm> value) : base(value) { }

    /// <summary>
    /// Implicitly converts a <see cref="IONAlarm"/>[] to a <see cref="IONAlarmArray"/>.
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IONAlarmArray(IONAlarm[] value)
        => new(value);

    /// <summary>
    /// Implicitly converts a <see cref="IONAlarmArray"/> to an <see cref="IONAlarm"/>[].
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IONAlarm[](IONAlarmArray value)
        => Cast<IONAlarmArray>(value);

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.AlarmArray;
}
