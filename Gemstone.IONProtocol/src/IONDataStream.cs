using System;
using System.Collections.Generic;
using Gemstone.ArrayExtensions;
using Gemstone.Collections.CollectionExtensions;
using Gemstone.IO.Parsing;
using Gemstone.IONProtocol.IONStructureTypes;
using Gemstone.WordExtensions;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an IONS binary data stream type.
/// </summary>
public class IONDataStream : IIONBinaryImage
{
    #region [ Members ]

    /// <summary>
    /// Defines the fixed sized part of the <see cref="IONDataStream"/>. <see cref="LengthField"/> size may vary.
    /// </summary>
    public const ushort FixedSize = 1;
    public const byte StartOfListMarker = 0x5;
    public const byte EndOfStructureMarker = 0xF3;
    public const byte EndOfStructureArrayMarker = 0xF9;

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets or sets the IONS 2-byte data stream length.
    /// </summary>
    public ushort DataStreamLength { get; set; }

    /// <summary>
    /// Gets or sets the IONS <see cref="IONDataStreamClass"/>
    /// and <see cref="IONDataStreamClassDescriptor"/> using a
    /// single 1-byte composite <see cref="Enum"/>, as defined
    /// in the first byte of an IONS key flags byte.
    /// </summary>
    public byte KeyFlags
    {
        get => (byte)((byte)Class | (byte)ClassDescriptor);
        set
        {
            // The high nibble is the class and the low nibble the descriptor; the getter ORs them
            // back, so the two must not overlap.
            Class = (IONDataStreamClass)(value & 0xF0);
            ClassDescriptor = (IONDataStreamClassDescriptor)(value & 0xF);
        }
    }

    /// <summary>
    /// Gets or sets the IONS <see cref="IONDataStreamClass"/>
    /// which determines the type of data encapsulated by the
    /// <see cref="IONDataStream"/>, and defines how the
    /// remainder of a stream should be interpreted.
    /// </summary>
    public IONDataStreamClass Class { get; set; }

    /// <summary>
    /// Gets or sets the IONS <see cref="IONDataStreamClassDescriptor"/>
    /// flags that provide further clarification on the type of data
    /// encapsulated by the <see cref="IONDataStream"/>. The usage
    /// of <see cref="ClassDescriptorFlags"/> depends on the value of
    /// <see cref="Class"/>.
    /// </summary>
    public byte ClassDescriptorFlags { get; set; }

    /// <summary>
    /// Gets or sets the IONS <see cref="IONDataStreamClassDescriptor"/>
    /// which provide further clarification on the type of data encapsulated
    /// by the <see cref="IONDataStream"/>. The interpretation of a class
    /// depends on the value of <see cref="Class"/>.
    /// </summary>
    public IONDataStreamClassDescriptor ClassDescriptor
    {
        get => (IONDataStreamClassDescriptor)ClassDescriptorFlags;
        set => ClassDescriptorFlags = (byte)value;
    }

    /// <summary>
    /// Gets the length of the data in the stream.
    /// </summary>
    /// <remarks>
    /// Determined from the value of <see cref="ClassDescriptorFlags"/>
    /// and <see cref="LengthField"/>.
    /// </remarks>
    public int Length { get; private set; }

    /// <summary>
    /// Gets or sets the number of bytes required to represent the key length.
    /// </summary>
    /// <remarks>
    /// Setting value to zero will clear <see cref="LengthField"/> bytes.
    /// </remarks>
    public int LengthFieldSize
    {
        get => LengthField.Length;
        set
        {
            // The upper bound is 9, which allows the longest array header: one marker byte, four
            // count bytes and four size bytes.
            if (value is < 0 or > 9)
                throw new ArgumentOutOfRangeException(nameof(value), "Key length byte size must be a value from 0 to 9 representing number of bytes in the IONDataStream key length field.");

            LengthField = new byte[value];

            if (LengthField.Length == 0)
                Length = 0;
        }
    }

    /// <summary>
    /// The bytes used to store the binary representation of the <see cref="Length"/>
    /// </summary>
    public byte[] LengthField { get; set; } = [];

    /// <summary>
    /// Gets or sets the data associated with the <see cref="IONDataStream"/>.
    /// </summary>
    /// <remarks>
    /// Only data types listed in <see cref="IONTypes.Types"/> can be assigned to this property.
    /// </remarks>
    public IIONValue? KeyData
    {
        get => m_keyData;
        set
        {
            m_keyData = value;

            if (m_keyData is null)
                return;

            switch (m_keyData)
            {
                case IONProgram:
                    // Note that there is inconsistency with this key/value pair and others in the type;
                    // the IONS program take no length descriptor and the IONSDataStream.Length property
                    // and associated LengthField binary image are not used when storing programs. The
                    // IONS IONProgram type simply extends remaining data stream length from byte index
                    // 2 to determine program size, see ParseBinaryImage method. Because program code is
                    // typically composed of assembly commands of different lengths, IONS does not support
                    // indexing these commands, so the IONProgram type takes no length descriptor.
                    Class = IONDataStreamClass.VariableSize;
                    ClassDescriptor = IONDataStreamClassDescriptor.IONProgram;
                    // Programs carry no length field, and parsing sizes them from DataStreamLength
                    // instead.
                    LengthFieldSize = 0;
                    break;
                case IIONStructureType structure:
                    // There no nested IONS structure types, a structure is already the top level
                    LengthFieldSize = 0;

                    switch (structure.Type)
                    {
                        case IONStructureType.LogRecord:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.LogRecord;
                            break;
                        case IONStructureType.Alarm:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.Alarm;
                            break;
                        case IONStructureType.Event:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.Event;
                            break;
                        case IONStructureType.Range:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.Range;
                            break;
                        case IONStructureType.List:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.List;
                            break;
                        case IONStructureType.Exception:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.Exception;
                            break;
                        case IONStructureType.Waveform:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.Waveform;
                            break;
                        case IONStructureType.Date:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.Date;
                            break;
                        case IONStructureType.Calendar:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.Calendar;
                            break;
                        case IONStructureType.Profile:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.DirectLengthMaxValue;
                            break;
                        case IONStructureType.StringArray:
                            Class = IONDataStreamClass.Structure;
                            ClassDescriptor = IONDataStreamClassDescriptor.StringArray;
                            break;
                        case IONStructureType.LogArray:
                            Class = IONDataStreamClass.StructureArray;
                            ClassDescriptor = IONDataStreamClassDescriptor.LogRecord;
                            break;
                        case IONStructureType.AlarmArray:
                            Class = IONDataStreamClass.StructureArray;
                            ClassDescriptor = IONDataStreamClassDescriptor.Alarm;
                            break;
                        case IONStructureType.MultiArray:
                            Class = IONDataStreamClass.StructureArray;
                            ClassDescriptor = IONDataStreamClassDescriptor.UIntLengthValue;
                            break;
                    }

                    break;
                case IIONNativeTypeArray nativeArray:
                    IONType nativeType = nativeArray.Type;

                    // Numeric wrappers are resolved to their base array type so they get the same
                    // class and descriptor as the concrete array types.
                    if (nativeType == IONType.NumericArray && nativeArray is IONNumericArray numericArray)
                        nativeType = numericArray.BaseType;

                    switch (nativeType)
                    {
                        case IONType.BoolArray:
                            Class = IONDataStreamClass.VariableSize;
                            ClassDescriptor = IONDataStreamClassDescriptor.Calendar;
                            SetFixedSizeArrayLength(nativeArray.Length, nativeArray.ElementSize);
                            break;
                        case IONType.FloatArray:
                            Class = IONDataStreamClass.VariableSize;
                            ClassDescriptor = IONDataStreamClassDescriptor.DirectLengthMaxValue;
                            SetFixedSizeArrayLength(nativeArray.Length, nativeArray.ElementSize);
                            break;
                        case IONType.IntArray:
                            Class = IONDataStreamClass.VariableSize;
                            ClassDescriptor = IONDataStreamClassDescriptor.ByteLengthValue;
                            SetFixedSizeArrayLength(nativeArray.Length, nativeArray.ElementSize);
                            break;
                        case IONType.UIntArray:
                            Class = IONDataStreamClass.VariableSize;
                            ClassDescriptor = IONDataStreamClassDescriptor.UIntLengthValue;
                            SetFixedSizeArrayLength(nativeArray.Length, nativeArray.ElementSize);
                            break;
                    }

                    break;
                default:
                    IONType type = m_keyData.Type;

                    if (type == IONType.Numeric && m_keyData is IONNumeric number)
                        type = number.BaseType;

                    switch (type)
                    {
                        case IONType.Bool:
                            Class = IONDataStreamClass.VariableSize;
                            // A bool has no payload; its value lives entirely in the descriptor
                            // nibble, which parsing maps back from Alarm to false and from Event
                            // to true.
                            ClassDescriptor = (bool)m_keyData.Value ? IONDataStreamClassDescriptor.Event : IONDataStreamClassDescriptor.Alarm;
                            LengthFieldSize = 0;
                            break;
                        case IONType.Char:
                            Class = IONDataStreamClass.Char;
                            SetFixedSizeLength((ushort)m_keyData.BinaryLength);
                            break;
                        case IONType.Float:
                            Class = IONDataStreamClass.Float;
                            SetFixedSizeLength((ushort)m_keyData.BinaryLength);
                            break;
                        case IONType.Int:
                            Class = IONDataStreamClass.Int;
                            SetFixedSizeLength((ushort)m_keyData.BinaryLength);
                            break;
                        case IONType.Time:
                            Class = IONDataStreamClass.Time;
                            SetFixedSizeLength((ushort)m_keyData.BinaryLength);
                            break;
                        case IONType.UInt:
                            Class = IONDataStreamClass.UInt;
                            SetFixedSizeLength((ushort)m_keyData.BinaryLength);
                            break;
                        case IONType.String:
                            Class = IONDataStreamClass.VariableSize;
                            ClassDescriptor = IONDataStreamClassDescriptor.Date;
                            // A string is encoded as an array of 1-byte characters, so its element
                            // count and byte size are equal.
                            SetFixedSizeArrayLength((ushort)m_keyData.BinaryLength, 1);
                            break;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Returns the <see cref="KeyData"/> as a list. This is helpful when parsing implicitly encoded lists in some execution contexts.
    /// </summary>
    public IONList KeyDataList
    {
        get
        {
            IIONValue? keyData = KeyData;

            if (keyData is null)
                return new IONList(0);

            if (keyData is IONList list)
                return list;

            // A single non-list value is wrapped so that callers can always iterate, and a null
            // value gives an empty list.
            return new IONList(new[] { keyData });
        }
    }

    #endregion

    #region [ Methods ]

    private int GetFixedSizeLength(byte[] buffer, ref int index)
    {
        // Descriptor values 0 to 0xC are a direct byte count. 0xD and 0xE add a 1- or 4-byte
        // big-endian length, and any other value is rejected.
        if (ClassDescriptorFlags <= (byte)IONDataStreamClassDescriptor.DirectLengthMaxValue)
        {
            // Length is contained in first half of descriptor byte
            Length = ClassDescriptorFlags;
        }
        else
        {
            IONDataStreamClassDescriptor classDescriptor = ClassDescriptor;

            // Length is contained in 1 (size marker 0xD) or 4 (size marker 0xE) bytes following current byte index
            switch (classDescriptor)
            {
                case IONDataStreamClassDescriptor.ByteLengthValue:
                    Length = buffer[index++];
                    break;
                case IONDataStreamClassDescriptor.UIntLengthValue:
                    Length = BigEndian.ToInt32(buffer, index);
                    index += 4;
                    break;
                default:
                    throw new InvalidOperationException($"Unexpected {nameof(IONDataStream)} class descriptor {ClassDescriptorFlags:X} encountered.");
            }
        }

        // The length is checked against the bytes left after the length field itself, so a corrupt
        // 4-byte length cannot drive an out-of-range read or a huge allocation.
        if (Length < 0 || Length > buffer.Length - index)
            throw new InvalidOperationException($"Invalid {nameof(IONDataStream)} length {Length} encountered.");

        return Length;
    }

    private void SetFixedSizeLength(int length)
    {
        // Determine array length and size descriptors
        if (length <= (byte)IONDataStreamClassDescriptor.DirectLengthMaxValue)
        {
            // Length fits in half of descriptor byte
            ClassDescriptorFlags = (byte)length;
            // A direct length clears any stale length bytes, so BinaryLength does not count a
            // leftover field.
            LengthFieldSize = 0;
        }
        else if (length <= 0xFF)
        {
            // Length requires 1 extra byte
            ClassDescriptor = IONDataStreamClassDescriptor.ByteLengthValue;
            LengthFieldSize = 1;
            LengthField[0] = (byte)length;
        }
        else
        {
            // Length requires 4 extra bytes
            ClassDescriptor = IONDataStreamClassDescriptor.UIntLengthValue;
            LengthFieldSize = 4;
            BigEndian.CopyBytes(length, LengthField, 0);
        }

        Length = length;
    }

    private int GetFixedSizeArrayLength(byte[] buffer, ref int index, out int arraySize)
    {
        // Determine variable type array length, element count and array size from binary representation
        byte sizeDescriptor = buffer[index++];
        byte arrayDescriptor = sizeDescriptor.HighNibble();

        byte[] arrayLengthField;
        int elementCount = 0;

        // A high nibble of 0 to 0xD is the element count itself, and 0xE or 0xF announce a 1- or
        // 4-byte count. No other value can occur in a nibble, so the throw arm cannot be reached.
        if (arrayDescriptor <= 0xD)
        {
            // Element count is contained in second half of array size descriptor byte
            elementCount = arrayDescriptor;
            arrayLengthField = [];
        }
        else
        {
            // Element count is contained in 1 (array size marker 0xE) or 4 (array size marker 0xF) bytes following current byte index
            arrayLengthField = arrayDescriptor switch
            {
                0xE => new byte[1],
                0xF => new byte[4],
                _ => throw new InvalidOperationException($"Unexpected {nameof(IONDataStream)} array length descriptor {arrayDescriptor:X} encountered.")
            };
        }

        sizeDescriptor = sizeDescriptor.LowNibble();

        if (arrayLengthField.Length > 0)
        {
            for (int i = 0; i < arrayLengthField.Length; i++)
            {
                byte b = buffer[index++];
                // Each following byte contributes its high nibble to the element count and carries
                // its low nibble forward, so the count straddles byte boundaries. For a 1-byte
                // count with leftover nibble 0x3 and next byte 0x7A, the count byte becomes 0x37
                // and 0xA is carried on as the size descriptor.
                arrayLengthField[i] = (byte)(sizeDescriptor << 4 | b.HighNibble());
                sizeDescriptor = b.LowNibble();
            }

            if (arrayLengthField.Length == 1)
                elementCount = arrayLengthField[0];
            else if (arrayLengthField.Length == 4)
                elementCount = BigEndian.ToInt32(arrayLengthField, 0);
        }

        // Determine array size from final size descriptor (bits 7-4 now used as element array length bits)
        sizeDescriptor = sizeDescriptor.LowNibble();

        if (sizeDescriptor <= 0xC)
        {
            // Array size is contained in second half of descriptor byte
            arraySize = sizeDescriptor;
        }
        else
        {
            // Array size is contained in 1 (marker 0xD) or 4 (marker 0xE) bytes following current byte index
            switch (sizeDescriptor)
            {
                case 0xD:
                    arraySize = buffer[index++];
                    break;
                case 0xE:
                    arraySize = BigEndian.ToInt32(buffer, index);
                    index += 4;
                    break;
                default:
                    throw new InvalidOperationException($"Unexpected {nameof(IONDataStream)} array size descriptor {sizeDescriptor:X} encountered.");
            }
        }

        // Both count and size are bounded by the remaining buffer bytes. This rejects negative
        // 4-byte values and lengths that would run past the data before an array is allocated.
        int available = buffer.Length - index;

        if (elementCount < 0 || elementCount > available)
            throw new InvalidOperationException($"Invalid {nameof(IONDataStream)} array element count {elementCount} encountered.");

        if (arraySize < 0 || arraySize > available)
            throw new InvalidOperationException($"Invalid {nameof(IONDataStream)} array size {arraySize} encountered.");

        Length = arraySize;

        return elementCount;
    }

    private void SetFixedSizeArrayLength(int arrayLength, int elementSize)
    {
        // Determine array length and size descriptors
        byte arrayLengthMask;

        byte[] arrayLengthField;

        // Counts up to 0xD fit in the marker nibble, while 0xE and 0xF mean a 1- or 4-byte count.
        // The threshold is one higher than the 0xC limit for the size field because the size
        // markers start at 0xD.
        if (arrayLength <= 0xD)
        {
            // Length fits in half of descriptor byte
            arrayLengthMask = (byte)arrayLength;
            arrayLengthField = [];
        }
        else if (arrayLength <= 0xFF)
        {
            // Length requires 1 extra byte
            arrayLengthMask = 0xE;
            arrayLengthField = new byte[1];
            arrayLengthField[0] = (byte)arrayLength;
        }
        else
        {
            // Length requires 4 extra bytes
            arrayLengthMask = 0xF;
            arrayLengthField = new byte[4];
            BigEndian.CopyBytes(arrayLength, arrayLengthField, 0);
        }

        // Array size is the payload byte count, not the element count. This is the value stored in
        // Length and later checked against the available bytes when parsing.
        int arraySize = arrayLength * elementSize;

        byte arraySizeMask;
        byte[] arraySizeField;

        if (arraySize <= 0xC)
        {
            // Length fits in half of descriptor byte
            arraySizeMask = (byte)arraySize;
            arraySizeField = [];
        }
        else if (arraySize <= 0xFF)
        {
            // Length requires 1 extra byte
            arraySizeMask = 0xD;
            arraySizeField = new byte[1];
            arraySizeField[0] = (byte)arraySize;
        }
        else
        {
            // Length requires 4 extra bytes
            arraySizeMask = 0xE;
            arraySizeField = new byte[4];
            BigEndian.CopyBytes(arraySize, arraySizeField, 0);
        }

        List<byte> lengthBytes = [];
        // The element count is packed one nibble off byte alignment: its marker fills the high
        // nibble, each count byte is split across two output bytes, and the array-size marker
        // closes the last byte. This must mirror the nibble walk in GetFixedSizeArrayLength.
        byte b = (byte)(arrayLengthMask.LowNibble() << 4);

        for (int i = 0; i < arrayLengthField.Length; i++)
        {
            byte sizeDescriptor = arrayLengthField[i];
            b |= sizeDescriptor.HighNibble();
            lengthBytes.Add(b);
            b = (byte)(sizeDescriptor.LowNibble() << 4);
        }

        // The final low nibble always holds the array-size marker, 0 to 0xC direct, 0xD for one
        // byte or 0xE for four bytes, and those bytes follow byte-aligned. For 3 floats the count
        // is 3 and the size 12, giving the single byte 0x3C.
        b |= arraySizeMask;
        lengthBytes.Add(b);

        for (int i = 0; i < arraySizeField.Length; i++)
            lengthBytes.Add(arraySizeField[i]);

        LengthFieldSize = lengthBytes.Count;
        Buffer.BlockCopy(lengthBytes.ToArray(), 0, LengthField, 0, lengthBytes.Count);

        Length = arraySize;
    }

    #endregion

    #region [ IIONBinaryImage Implementation ]

    /// <summary>
    /// An implicitly encoded list writes no key flags byte, so BinaryLength and GenerateBinaryImage
    /// must both leave it out.
    /// </summary>
    private int KeyFlagsSize => ContainsImplicitlyEncodedList ? 0 : 1;

    private bool ContainsImplicitlyEncodedList => KeyData is IONList { UseImplicitEncoding: true };

    /// <summary>
    /// Gets the number of bytes that are required to generate the <see cref="IONDataStream"/> as a binary image (i.e., serialize to a binary buffer).
    /// </summary>
    /// <returns>
    /// The number of bytes that are required to serialize the <see cref="IONDataStream"/> instance.
    /// </returns>
    public int BinaryLength => KeyData is null ? 0 : KeyFlagsSize + LengthFieldSize + KeyData.BinaryLength;

    /// <summary>
    /// Generates the <see cref="IONDataStream"/> as a binary image (i.e., serialize to a binary buffer).
    /// </summary>
    /// <param name="buffer">Target buffer to receive binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin writing.</param>
    /// <returns>
    /// The number of bytes written into the <paramref name="buffer"/> during code generation.
    /// </returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        if (KeyData is null)
            throw new NullReferenceException($"{nameof(IONDataStream)}.{nameof(KeyData)} property is null.");

        // The size is computed once and returned as the byte count even though the index is
        // advanced; the two must agree for callers that chain images.
        int index = startIndex, length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        // Contained implicitly encoded lists skip specifying the key flags
        if (!ContainsImplicitlyEncodedList)
            buffer[index++] = KeyFlags;

        byte[] lengthField = LengthField;

        if (lengthField.Length > 0)
        {
            Buffer.BlockCopy(lengthField, 0, buffer, index, lengthField.Length);
            index += lengthField.Length;
        }

        index += KeyData.GenerateBinaryImage(buffer, index);

        return length;
    }

    /// <summary>
    /// Parses the <see cref="IONDataStream"/> from a binary image (i.e., deserialize from a binary buffer).
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into buffer to begin parsing.</param>
    /// <param name="length">Valid number of bytes within buffer to begin parsing.</param>
    /// <returns>
    /// The number of bytes used during the parsing of the binary <paramref name="buffer"/>.
    /// </returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        int index = startIndex;
        List<IIONValue>? values = null;
        int count = 0;

        buffer.ValidateParameters(index, length);

        // A buffer can hold several streams back to back, for example after the list marker in a
        // raise statement. Each pass parses one stream, and from the second pass onward the
        // previous KeyData is collected into values.
        while (index - startIndex < length)
        {
            // Parse any encapsulated structure types until end of data stream is reached
            if (count++ > 0)
            {
                // Create lists for any contained structures
                values ??= [];

                if (KeyData is not null)
                    values.Add(KeyData);
            }

            // The terminator is checked before reading key flags and is not consumed, so the
            // returned count excludes it and the enclosing structure parser sees it.
            if (buffer[index] == EndOfStructureMarker || buffer[index] == EndOfStructureArrayMarker)
                break; // End of list structure or structure array was detected

            // Setting KeyFlags splits the byte into Class, from the high nibble, and
            // ClassDescriptor, from the low nibble. The switch below depends on that split.
            KeyFlags = buffer[index++];

            switch (Class)
            {
                case IONDataStreamClass.Char:
                    KeyData = IONChar.OfLength(GetFixedSizeLength(buffer, ref index));
                    break;
                case IONDataStreamClass.Float:
                    KeyData = IONFloat.OfLength(GetFixedSizeLength(buffer, ref index));
                    break;
                case IONDataStreamClass.Int:
                    KeyData = IONInt.OfLength(GetFixedSizeLength(buffer, ref index));
                    break;
                case IONDataStreamClass.Time:
                    KeyData = IONTime.OfLength(GetFixedSizeLength(buffer, ref index));
                    break;
                case IONDataStreamClass.UInt:
                    KeyData = IONUInt.OfLength(GetFixedSizeLength(buffer, ref index));
                    break;
                case IONDataStreamClass.Structure:
                    KeyData = ClassDescriptor switch
                    {
                        IONDataStreamClassDescriptor.LogRecord => new IONLogRecord(),
                        IONDataStreamClassDescriptor.Alarm => new IONAlarm(),
                        IONDataStreamClassDescriptor.Event => new IONEvent(),
                        IONDataStreamClassDescriptor.Range => new IONRange(),
                        IONDataStreamClassDescriptor.List => new IONList(0),
                        IONDataStreamClassDescriptor.Exception => new IONException(),
                        IONDataStreamClassDescriptor.Waveform => new IONWaveform(),
                        IONDataStreamClassDescriptor.Date => new IONDate(),
                        IONDataStreamClassDescriptor.Calendar => new IONCalendar(),
                        IONDataStreamClassDescriptor.DirectLengthMaxValue => new IONProfile(),
                        IONDataStreamClassDescriptor.StringArray => new IONStringArray(0),
                        _ => throw new InvalidOperationException($"Unrecognized class descriptor for structure: {ClassDescriptor}")
                    };
                    break;
                case IONDataStreamClass.StructureArray:
                    // Structure array classes are a list of structures terminated with 0xF9 as final byte
                    KeyData = ClassDescriptor switch
                    {
                        IONDataStreamClassDescriptor.LogRecord => new IONLogArray(0),
                        IONDataStreamClassDescriptor.Alarm => new IONAlarmArray(0),
                        IONDataStreamClassDescriptor.UIntLengthValue => new IONMultiArray(0),
                        _ => throw new InvalidOperationException($"Unrecognized class descriptor for structure array: {ClassDescriptor}")
                    };
                    break;
                case IONDataStreamClass.VariableSize:
                    switch (ClassDescriptor)
                    {
                        case IONDataStreamClassDescriptor.Alarm:
                            KeyData = new IONBool(false);
                            break;
                        case IONDataStreamClassDescriptor.Event:
                            KeyData = new IONBool(true);
                            break;
                        case IONDataStreamClassDescriptor.Calendar:
                            int elementCount = GetFixedSizeArrayLength(buffer, ref index, out int arraySize);
                            KeyData = new IONBoolArray(elementCount);
                            break;
                        case IONDataStreamClassDescriptor.DirectLengthMaxValue:
                            elementCount = GetFixedSizeArrayLength(buffer, ref index, out arraySize);
                            KeyData = new IONFloatArray(elementCount);
                            break;
                        case IONDataStreamClassDescriptor.ByteLengthValue:
                            elementCount = GetFixedSizeArrayLength(buffer, ref index, out arraySize);
                            // The element size is inferred from the payload size; for example 5
                            // elements in 20 bytes gives 4-byte ints. A zero count avoids division
                            // by zero.
                            int elementSize = elementCount > 0 ? arraySize / elementCount : 0;
                            KeyData = new IONIntArray(elementCount, elementSize);
                            break;
                        case IONDataStreamClassDescriptor.UIntLengthValue:
                            elementCount = GetFixedSizeArrayLength(buffer, ref index, out arraySize);
                            elementSize = elementCount > 0 ? arraySize / elementCount : 0;
                            KeyData = new IONUIntArray(elementCount, elementSize);
                            break;
                        case IONDataStreamClassDescriptor.Date:
                            elementCount = GetFixedSizeArrayLength(buffer, ref index, out arraySize);
                            KeyData = new IONString(elementCount);
                            break;
                        case IONDataStreamClassDescriptor.IONProgram:
                            // Note that there is inconsistency with this key/value pair and others in the type;
                            // the IONS programs take no length descriptor and the IONSDataStream.Length property
                            // and associated LengthField binary image are not used when storing programs. The
                            // IONS IONProgram type simply extends remaining data stream length from byte index
                            // 2 to determine program size, see comments on KeyData property above. Because program
                            // code is typically composed of assembly commands of different lengths, IONS does not
                            // support indexing these commands, so the IONProgram type takes no length descriptor.
                            KeyData = new IONProgram { DataStreamLength = DataStreamLength };
                            break;
                        default:
                            throw new InvalidOperationException($"Unrecognized descriptor for variable-sized array: {ClassDescriptor}");
                    }

                    break;
                default:
                    throw new InvalidOperationException($"Unrecognized class: {Class}");
            }

            if (KeyData is null)
                throw new NullReferenceException($"Failed to assign {nameof(IONDataStream)}.{nameof(KeyData)} property based on provided class and class descriptor.");

            // The value parses from its own start and is given only the bytes remaining in this
            // stream's window, so it cannot read past the caller's length.
            index += KeyData.ParseBinaryImage(buffer, index, length - (index - startIndex));
        }

        // A stream that ends with its window rather than a terminator holds its last value only in
        // KeyData, so it joins the collected values here.
        if (values is not null && index - startIndex >= length && KeyData is not null)
            values.Add(KeyData);

        // When recognized structures are detected, the nested structures are encoded like "d4 05 1a 59 5f 78 46 f1 9b e0 d6 a3 75 97 01 ..."
        // This is indeed hard to nest multiple list structures this way, so IONS uses a terminating byte sequence for structure arrays 
        // (i.e., a contiguous stream of encoded structures) -- however this byte sequence conflicts with the clean implementation of
        // of a list within mechanism in an IONS raise statement; so the required extension to be able to send an array of list structures
        // within an IONS raise statement is to prefix each structure with the list marker '05'. Without this prefix marker, there is no
        // way to know how to properly parse the values within the terminating structure array. This kind of conflict only occurs with raise
        // statements, so only the IONS parser should need this extension.
        if (values is not null)
        {
            // Several top-level values are exposed as one list with implicit encoding, so
            // regenerating it writes no key flags byte for the list itself.
            IONList list = new(values)
            {
                UseImplicitEncoding = true
            };

            KeyData = list;
        }

        return index - startIndex;
    }

    #endregion

    #region [ IIONValue Implementation ]

    private IIONValue? m_keyData;

    #endregion
}
