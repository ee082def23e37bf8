using System;
using Gemstone.ArrayExtensions;
using static Gemstone.IONProtocol.IONCommon;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents one statement of an <see cref="IONProgram"/>: a method applied to a handle, with an
/// optional parameter.
/// </summary>
/// <remarks>
/// The encoding is chosen here: the handle (2 bytes, big-endian), the method (1 byte), the length of
/// the parameter's data stream (2 bytes, big-endian, 0 for none), then that data stream.
/// </remarks>
public class IONStatement : IIONBinaryImage
{
    /// <summary>
    /// Defines the fixed size of a statement, without its parameter.
    /// </summary>
    public const int FixedSize = 5;

    /// <summary>
    /// Gets or sets the handle the statement applies to.
    /// </summary>
    public ushort Handle { get; set; }

    /// <summary>
    /// Gets or sets the method to execute.
    /// </summary>
    public IONMethod Method { get; set; }

    /// <summary>
    /// Gets or sets the parameter, or null for none.
    /// </summary>
    public IONDataStream? ParameterValue { get; set; }

    /// <inheritdoc />
    public int BinaryLength => FixedSize + (ParameterValue?.BinaryLength ?? 0);

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int index = startIndex;
        int parameterLength = ParameterValue?.BinaryLength ?? 0;

        buffer.ValidateParameters(startIndex, FixedSize + parameterLength);

        CopyBytes(Handle, buffer, ref index, true);
        buffer[index++] = (byte)Method;
        CopyBytes((ushort)parameterLength, buffer, ref index, true);

        if (ParameterValue is not null)
            index += ParameterValue.GenerateBinaryImage(buffer, index);

        return index - startIndex;
    }

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        int index = startIndex;

        buffer.ValidateParameters(startIndex, length);

        if (length < FixedSize)
            throw new ArgumentException($"Not enough bytes available to read {nameof(IONStatement)}: {length} < {FixedSize}", nameof(length));

        Handle = ParseUInt16(buffer, ref index, true);
        Method = (IONMethod)buffer[index++];
        ushort parameterLength = ParseUInt16(buffer, ref index, true);

        if (parameterLength > length - FixedSize)
            throw new ArgumentException($"Not enough bytes available to read {nameof(IONStatement)} parameter: {length - FixedSize} < {parameterLength}", nameof(length));

        ParameterValue = null;

        if (parameterLength > 0)
        {
            ParameterValue = new IONDataStream();
            ParameterValue.ParseBinaryImage(buffer, index, parameterLength);
            index += parameterLength;
        }

        return index - startIndex;
    }
}
