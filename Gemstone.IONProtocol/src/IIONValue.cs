using System;
using Gemstone.IO.Parsing;

namespace Gemstone.IONProtocol;

/// <summary>
/// Defines a type that is written to and read from an ION binary image.
/// </summary>
public interface IIONBinaryImage : ISupportBinaryImage
{
}

/// <summary>
/// Defines an ION value: a datum that travels as the key data of an <see cref="IONDataStream"/>.
/// </summary>
public interface IIONValue : IIONBinaryImage
{
    /// <summary>
    /// Gets the <see cref="IONType"/> of the value.
    /// </summary>
    IONType Type { get; }

    /// <summary>
    /// Gets the value as an object.
    /// </summary>
    object? Value { get; }
}

/// <summary>
/// Defines an ION value of a native type, convertible to the .NET base types; implemented by structs.
/// </summary>
public interface IIONNativeType : IIONValue, IConvertible, IFormattable
{
}

/// <summary>
/// Defines a native ION value whose encoded width can be set.
/// </summary>
public interface IIONFixedSizeValue : IIONNativeType
{
    /// <summary>
    /// Gets or sets the number of bytes the value is encoded in; setting it changes the width, never the value.
    /// </summary>
    new int BinaryLength { get; set; }
}

/// <summary>
/// Defines an integer array that may carry an explicit element size.
/// </summary>
public interface IIONIntegerArray
{
    /// <summary>
    /// Gets the element size given to the array, or null when it is computed from the elements.
    /// </summary>
    int? ElementSize { get; }
}

/// <summary>
/// Defines an array of native ION values with a uniform element size.
/// </summary>
public interface IIONNativeTypeArray : IIONValue
{
    /// <summary>
    /// Gets the number of elements.
    /// </summary>
    int Length { get; }

    /// <summary>
    /// Gets the number of bytes each element is encoded in.
    /// </summary>
    int ElementSize { get; }
}

/// <summary>
/// Defines an ION structure type.
/// </summary>
public interface IIONStructureType : IIONValue
{
    /// <summary>
    /// Gets the <see cref="IONStructureType"/> of the structure.
    /// </summary>
    new IONStructureType Type { get; }
}
