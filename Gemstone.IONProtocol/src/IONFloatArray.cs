using System.Collections.Generic;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an IONS array of floats.
/// </summary>
public class IONFloatArray : IONNativeTypeArrayBase<IONFloat>
{
    /// <summary>
    /// Creates a new <see cref="IONFloatArray"/>.
    /// </summary>
    /// <param name="length">The length of the new array.</param>
    public IONFloatArray(int length) : base(length) { }

    /// <summary>
    /// Creates a new <see cref="IONFloatArray"/>.
    /// </summary>
    /// <param name="value">The value of the new array.</param>
    public IONFloatArray(IReadOnlyList<IONFloat> value) : base(value) { }

    /// <summary>
    /// Creates a new <see cref="IONFloatArray"/>.
    /// </summary>
    /// <param name="value">The value of the new array.</param>
    public IONFloatArray(IReadOnlyList<float> value) : base(Cast(value, IONFloat.Convert)) { }

    /// <summary>
    /// Creates a new <see cref="IONFloatArray"/> by converting from an <see cref="IONFloat"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONFloat"/> values to used to create a new <see cref="IONFloatArray"/>.</param>
    public static implicit operator IONFloatArray(IONFloat[] value) => new(value);

    /// <summary>
    /// Creates a new <see cref="IONFloat"/> array by converting from an <see cref="IONFloatArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONFloatArray"/> to be converted.</param>
    public static implicit operator IONFloat[](IONFloatArray value) => Cast(value);

    /// <summary>
    /// Creates a new <see cref="IONFloatArray"/> by converting from a <see cref="float"/>.
    /// </summary>
    /// <param name="value">The <see cref="float"/> values to used to create a new <see cref="IONFloatArray"/>.</param>
    public static implicit operator IONFloatArray(float[] value) => new(value);

    /// <summary>
    /// Creates a new <see cref="float"/> array by converting from an <see cref="IONFloatArray"/>.
    /// </summary>
    /// <param name="value">The <see cref="IONFloatArray"/> to be converted.</param>
    public static implicit operator float[](IONFloatArray value) => Cast(value, IONFloat.Convert);

    /// <inheritdoc />
    public override IONType Type => IONType.FloatArray;

    /// <inheritdoc />
    public override int ElementSize => IONFloat.Size;
}
