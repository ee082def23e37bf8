using System.Collections.Generic;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents an array of <see cref="IONLogRecord"/>.
/// </summary>
public class IONLogArray : IONStructureTypeArrayBase<IONLogRecord>
{
    /// <summary>
    /// Creates a new array of a given length.
    /// </summary>
    /// <param name="length">Length of the array to create.</param>
    public IONLogArray(int length) : base(length) { }
    /// <summary>
    /// Creates a new array with the elements in <paramref name="value"/>.
    /// </summary>
    /// <param name="value">Value to create the array with.</param>
    public IONLogArray(IReadOnlyList<IONLogRecord> value) : base(value) { }

    /// <summary>
    /// Implicitly converts a <see cref="IONLogRecord"/>[] to a <see cref="IONLogArray"/>.
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IONLogArray(IONLogRecord[] value)
        => new(value);

    /// <summary>
    /// Implicitly converts a <see cref="IONLogArray"/> to an <see cref="IONLogRecord"/>[].
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IONLogRecord[](IONLogArray value)
        => Cast<IONLogArray>(value);

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.LogArray;
}
