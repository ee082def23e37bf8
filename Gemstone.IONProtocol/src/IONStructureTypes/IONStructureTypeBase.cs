using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents the base class of ION structures: the properties marked with
/// <see cref="IONStructurePropertyAttribute"/>, in their order, each as a nested
/// <see cref="IONDataStream"/>, closed by <see cref="IONDataStream.EndOfStructureMarker"/>.
/// </summary>
/// <remarks>
/// A property left null is written as a zero-width <see cref="IONChar"/> (chosen here), which parses
/// back as null, so the properties after it keep their places.
/// </remarks>
public abstract class IONStructureTypeBase : IIONStructureType, IIONBinaryImage, ISupportBinaryImage
{
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> s_properties = new();

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public abstract IONStructureType Type { get; }

    IONType IIONValue.Type => IONType.Structure;

    object IIONValue.Value => this;

    /// <summary>
    /// Gets the structure properties of this type, in their order.
    /// </summary>
    private PropertyInfo[] Properties => s_properties.GetOrAdd(GetType(), type => type
        .GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.GetCustomAttribute<IONStructurePropertyAttribute>() is not null)
        .OrderBy(property => property.GetCustomAttribute<IONStructurePropertyAttribute>()!.Order)
        .ToArray());

    private IONDataStream[] DataStreams => Properties
        .Select(property => new IONDataStream { KeyData = property.GetValue(this) as IIONValue ?? IONChar.OfLength(0) })
        .ToArray();

    /// <inheritdoc />
    public int BinaryLength => DataStreams.Sum(stream => stream.BinaryLength) + 1;

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int index = startIndex;
        IONDataStream[] streams = DataStreams;

        buffer.ValidateParameters(startIndex, streams.Sum(stream => stream.BinaryLength) + 1);

        foreach (IONDataStream stream in streams)
            index += stream.GenerateBinaryImage(buffer, index);

        buffer[index++] = IONDataStream.EndOfStructureMarker;

        return index - startIndex;
    }

    /// <inheritdoc />
    /// <remarks>
    /// The values are read as one data stream up to the end marker, which is consumed; values beyond
    /// the properties are ignored, and properties beyond the values keep their defaults.
    /// </remarks>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        int index = startIndex;

        buffer.ValidateParameters(startIndex, length);

        IONDataStream stream = new();
        index += stream.ParseBinaryImage(buffer, index, length);

        if (index - startIndex >= length || buffer[index] != IONDataStream.EndOfStructureMarker)
            throw new InvalidOperationException($"Expected end of structure 0x{IONDataStream.EndOfStructureMarker:X2} for {GetType().Name}");

        index++;

        IONList values = stream.KeyDataList;
        PropertyInfo[] properties = Properties;

        for (int i = 0; i < properties.Length && i < values.Length; i++)
            properties[i].SetValue(this, values[i] is IONChar { BinaryLength: 0 } ? null : values[i]);

        return index - startIndex;
    }
}
