using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents a statement collection of ION logical operators.
/// </summary>
public class IONProgram : List<IONStatement>, IIONValue
{
    /// <inheritdoc />
    public IONType Type => IONType.Program;

    /// <summary>
    /// Returns the list itself, so callers see later changes to the statements.
    /// </summary>
    object IIONValue.Value => this;

    /// <summary>
    /// Gets or sets the message ID associated with the <see cref="IONProgram"/> when included in a <see cref="IONDataStreamMessage"/>.
    /// </summary>
    public ushort MessageID { get; set; }

    /// <summary>
    /// Gets or sets the data stream length associated with the <see cref="IONProgram"/> when included in a <see cref="IONDataStreamMessage"/>.
    /// </summary>
    public ushort DataStreamLength { get; set; }

    #region [ Binary Image Implementation ]

    /// <inheritdoc />
    public int BinaryLength => this.Sum(statement => statement.BinaryLength);

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The returned length is the sum of statement lengths, not the offset reached, so each
        // statement must write exactly its BinaryLength.
        int offset = startIndex;
        int length = BinaryLength;

        // Validates the whole range first so a short buffer throws before any statement is
        // written.
        buffer.ValidateParameters(startIndex, length);

        for (int i = 0; i < Count; i++)
            offset += this[i].GenerateBinaryImage(buffer, offset);

        return length;
    }

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        // A program carries no length of its own, so the stream length must come from the
        // enclosing message before parsing.
        if (DataStreamLength == 0)
            throw new InvalidOperationException($"Cannot parse {nameof(IONProgram)} binary image without setting {nameof(DataStreamLength)} property to {nameof(IONDataStreamMessage)}.{nameof(IONDataStreamMessage.DataStreamLength)}.");

        int offset = startIndex;

        buffer.ValidateParameters(offset, length);

        // Parsing replaces any existing statements rather than appending to them.
        Clear();

        // Stops once DataStreamLength bytes are consumed; a final statement can run past that
        // length, and the loop never ends if a statement reports zero bytes consumed.
        while (offset - startIndex < DataStreamLength)
        {
            IONStatement statement = new();
            // Each statement is offered only the bytes remaining in the given length, not in the
            // data stream length.
            offset += statement.ParseBinaryImage(buffer, offset, length - (offset - startIndex));
            Add(statement);
        }

        // Returns the bytes consumed, which can exceed DataStreamLength when the last statement
        // runs past it.
        return offset - startIndex;
    }

    #endregion
}
