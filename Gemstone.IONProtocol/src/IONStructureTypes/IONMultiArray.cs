using System.Collections.Generic;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents an array of <see cref="IONUIntArray"/>.
/// </summary>
public class IONMultiArray : IONStructureTypeArrayBase<IONUIntArray>
{
    /// <summary>
    /// Creates a new array of a given length.
    /// </summary>
    /// <param name="length">Length of the array to create.</param>
    public IONMultiArray(int length) : base(length) { }

    /// <summary>
    /// Creates a new array with the elements in <paramref name="value"/>.
    /// </summary>
    /// <param name="value">Value to create the array with.</param>
    public IONMultiArray(IReadOnlyList<IONUIntArray> value) : base(value) { }

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.MultiArray;

    /// <summary>
    /// Creates a new <see cref="IONUIntArray"/>.
    /// </summary>
    /// <returns>New <see cref="IONUIntArray"/>.</returns>
    protected override IONUIntArray NewElement()
        => new(0);

    /// <summary>
    /// Implicitly converts a <see cref="IONUIntArray"/>[] to a <see cref="IONMultiArray"/>.
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IONMultiArray(IONUIntArray[] value)
        => new(value);

    /// <summary>
    /// Implicitly converts a <see cref="IONMultiArray"/> to an <see cref="IONUIntArray"/>[].
    /// </summary>
    /// <param name="value">Value to convert.</param>
    /// <returns>Converted value.</returns>
    public static implicit operator IONUIntArray[](IONMultiArray value)
        => Cast<IONMultiArray>(value);
}
