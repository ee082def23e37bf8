/*
 * Round-trips ION values, arrays, structures, programs and network-layer messages through their
 * binary images and compares the bytes with hand-written expectations. Generate sizes a buffer
 * from BinaryLength and requires GenerateBinaryImage to fill it exactly; Stream wraps a value as
 * the key data of a data stream, and Parse reads such a stream back, requiring each byte to be
 * consumed. Most tests assert both directions, so an encoder change shows up either as a byte
 * mismatch or as a value that no longer parses back to what was written.
 */
using Gemstone.IONProtocol.IONStructureTypes;
using Gemstone.IONProtocol.IONTransport;

namespace Gemstone.IONProtocol.Tests;

/// <summary>
/// Values, data streams, structures, programs and the network layer, encoded and parsed.
/// </summary>
public class EncodingTests
{
    private static byte[] Generate(IIONBinaryImage image)
    {
        byte[] buffer = new byte[image.BinaryLength];
        // GenerateBinaryImage returns the count it wrote; a mismatch would mean the declared
        // length and the encoder disagree.
        Assert.Equal(buffer.Length, image.GenerateBinaryImage(buffer, 0));
        return buffer;
    }

    private static byte[] Stream(IIONValue value) => Generate(new IONDataStream { KeyData = value });

    private static IIONValue? Parse(byte[] buffer)
    {
        IONDataStream stream = new();
        // Consuming fewer bytes than given would leave trailing data unread, so the whole buffer
        // must be taken.
        Assert.Equal(buffer.Length, stream.ParseBinaryImage(buffer, 0, buffer.Length));
        return stream.KeyData;
    }

    /// <summary>
    /// The low nibble of each key byte equals the number of big-endian two's complement bytes that
    /// follow. 127 fits one byte; 128 would read back as -128 in one byte, so it takes two
    /// (0x0080); -129 is 0xFF7F; -8388609 lies below the three-byte minimum of -8388608 and takes
    /// four.
    /// </summary>
    [Theory]
    [InlineData(127, new byte[] { 0x11, 0x7F })]
    [InlineData(128, new byte[] { 0x12, 0x00, 0x80 })]
    [InlineData(-129, new byte[] { 0x12, 0xFF, 0x7F })]
    [InlineData(40000, new byte[] { 0x13, 0x00, 0x9C, 0x40 })]
    [InlineData(-8388609, new byte[] { 0x14, 0xFF, 0x7F, 0xFF, 0xFF })]
    public void IntegersTakeTheirMinimalWidth(int value, byte[] expected)
    {
        Assert.Equal(expected, Stream(new IONInt(value)));
        Assert.Equal(value, (int)(IONInt)Parse(expected)!);
    }

    /// <summary>
    /// The same nibble rule without a sign: 255 fits one byte, 256 needs two, 0x10000 three.
    /// </summary>
    [Theory]
    [InlineData(255u, new byte[] { 0x21, 0xFF })]
    [InlineData(256u, new byte[] { 0x22, 0x01, 0x00 })]
    [InlineData(0x10000u, new byte[] { 0x23, 0x01, 0x00, 0x00 })]
    [InlineData(0xFFFFFFFFu, new byte[] { 0x24, 0xFF, 0xFF, 0xFF, 0xFF })]
    public void UnsignedIntegersTakeTheirMinimalWidth(uint value, byte[] expected)
    {
        Assert.Equal(expected, Stream(new IONUInt(value)));
        Assert.Equal(value, (uint)(IONUInt)Parse(expected)!);
    }

    [Fact]
    public void FloatsTakeFourBytesAndBooleansTravelInTheKeyByteAlone()
    {
        // 1.5 is 0x3FC00000 in IEEE 754 single precision, written big-endian after the key byte.
        Assert.Equal([0x34, 0x3F, 0xC0, 0x00, 0x00], Stream(new IONFloat(1.5f)));
        Assert.Equal(1.5f, (float)(IONFloat)Parse([0x34, 0x3F, 0xC0, 0x00, 0x00])!);

        // The value sits in the key byte's low nibble, 2 for true and 1 for false, with no bytes
        // after it.
        Assert.Equal([0x62], Stream(new IONBool(true)));
        Assert.Equal([0x61], Stream(new IONBool(false)));
        Assert.True((IONBool)Parse([0x62])!);
        Assert.False((IONBool)Parse([0x61])!);
    }

    [Fact]
    public void AWidthTooSmallForTheValueIsRefused()
    {
        IONInt value = new(300);

        // 300 needs two signed bytes, so a width of one is refused; a float has no two-byte form.
        Assert.Throws<ArgumentOutOfRangeException>(() => value.BinaryLength = 1);
        Assert.Throws<ArgumentException>(() => IONFloat.OfLength(2));
    }

    [Fact]
    public void ArrayLengthsAreDirectOneByteOrFourBytes()
    {
        // Count and size in one byte's nibbles.
        Assert.Equal([0x67, 0x55, .. "Hello"u8.ToArray()], Stream(new IONString("Hello")));

        // A 1-byte count (0xE) straddling the nibbles, then a 1-byte size (0xD).
        string twenty = new('x', 20);
        // The nibbles read E,1,4,D,1,4: count 0x14 and size 0x14, both 20, since each ASCII
        // character takes one byte.
        Assert.Equal([0x67, 0xE1, 0x4D, 0x14], Stream(new IONString(twenty))[..4]);

        // A 4-byte count (0xF), then a 4-byte size (0xE).
        string long300 = new('y', 300);
        // 300 is 0x0000012C, written for both count and size after the F and E markers.
        Assert.Equal([0x67, 0xF0, 0x00, 0x00, 0x12, 0xCE, 0x00, 0x00, 0x01, 0x2C], Stream(new IONString(long300))[..10]);

        // Each of the three length forms must parse back to the text it came from.
        foreach (string text in new[] { "Hello", twenty, long300 })
            Assert.Equal(text, ((IONString)Parse(Stream(new IONString(text)))!).Value);

        IONIntArray integers = new([1, -200, 70000]);
        // Every element takes the width of the widest, three bytes for 70000 (0x011170), so 1
        // becomes 0x000001 and -200 0xFFFF38; 0x39 gives count 3 and size 9.
        Assert.Equal([0x6D, 0x39, 0x00, 0x00, 0x01, 0xFF, 0xFF, 0x38, 0x01, 0x11, 0x70], Stream(integers));
        Assert.Equal([1, -200, 70000], (int[])(IONIntArray)Parse(Stream(integers))!);

        // A width given to an array stays with its copy, and with a numeric array over it when its
        // elements change after an encode.
        IONIntArray sized = new(2, 4);
        sized[0] = new IONInt(1);
        sized[1] = new IONInt(-2);
        IONNumericArray numeric = new(sized);
        byte[] copied = Stream(new IONIntArray(sized));
        // The copy must encode exactly as the original does, width included.
        Assert.Equal(Stream(sized), copied);
        Assert.Equal(copied, Stream(numeric));
        numeric[0] = 1;
        numeric[1] = -2;
        // Setting elements through the numeric array must not lose the width given to the array
        // beneath it.
        Assert.Equal(copied, Stream(numeric));

        // Booleans in an array take a byte each, unlike a lone boolean.
        IONBoolArray booleans = new([true, false, true]);
        // Count 3 and size 3, one byte per element.
        Assert.Equal([0x68, 0x33, 0x01, 0x00, 0x01], Stream(booleans));
        Assert.Equal([true, false, true], ((IONBoolArray)Parse(Stream(booleans))!).Select(element => element.Value));
        // Viewed as a numeric array the booleans encode to the same bytes.
        Assert.Equal(Stream(booleans), Stream((IONNumericArray)booleans));
    }

    [Fact]
    public void StructuresAndLogArraysRoundTrip()
    {
        IONRange range = new(1, 300);
        // Start 1 as a one-byte unsigned, end 300 as two bytes (0x012C), between the 0x73 and 0xF3
        // key bytes.
        Assert.Equal([0x73, 0x21, 0x01, 0x22, 0x01, 0x2C, 0xF3], Stream(range));

        IONRange parsedRange = (IONRange)Parse(Stream(range))!;
        Assert.Equal(1u, (uint)parsedRange.Start);
        Assert.Equal(300u, (uint)parsedRange.End);

        DateTime time = new(2026, 12, 13, 8, 30, 15, DateTimeKind.Utc);
        IONLogArray log = new(
        [
            new IONLogRecord { LogPosition = 7, Timestamp = new IONTime(time), LogValue = new IONEvent { Priority = 3, EventState = IONEventState.Active, CauseHandle = 0x1234 } },
            new IONLogRecord { LogPosition = 8, LogValue = new IONEvent { Priority = 1 } }
        ]);

        // The second record has no Timestamp, which the parser has to step over.
        IONLogArray parsedLog = (IONLogArray)Parse(Stream(log))!;

        Assert.Equal(2, parsedLog.Length);
        Assert.Equal(7u, (uint)parsedLog[0].LogPosition);
        Assert.Equal(time, parsedLog[0].Timestamp!.Value.Value);
        Assert.Equal(IONEventState.Active, ((IONEvent)parsedLog[0].LogValue!).EventState);
        Assert.Equal(0x1234u, (uint)((IONEvent)parsedLog[0].LogValue!).CauseHandle);

        // A null property keeps its place, so the one after it is read into the right property.
        Assert.Null(parsedLog[1].Timestamp);
        Assert.Equal(1u, (uint)((IONEvent)parsedLog[1].LogValue!).Priority);
    }

    [Fact]
    public void ValuesBackToBackParseAsAnImplicitList()
    {
        byte[] buffer = [.. Stream(new IONFloat(1f)), .. Stream(new IONFloat(2f)), .. Stream(new IONFloat(3f))];

        IONList list = Assert.IsType<IONList>(Parse(buffer));

        // Back-to-back values with no enclosing header parse as an implicit list that reports
        // Structure, and re-encoding writes no header either, so the bytes match the input.
        Assert.True(list.UseImplicitEncoding);
        Assert.Equal(IONType.Structure, ((IIONValue)list).Type);
        Assert.Equal([1f, 2f, 3f], list.Select(value => (float)(IONFloat)value));
        Assert.Equal(buffer, Stream(list));
    }

    [Theory]
    [InlineData(0UL, 0x00, 0)]
    [InlineData(0x1234UL, 0x02, 2)]
    [InlineData(0x1_0000_0000UL, 0x04, 8)]
    [InlineData(0x8005_0000_0061_6263UL, 0x04, 8)]
    public void NetworkLayerHeaderCarriesLengthIdAddressesAndPassword(ulong password, byte passwordFlags, int passwordLength)
    {
        IONNetworkLayer networkLayer = new()
        {
            MessageID = 0x0102,
            MessageSource = 32000,
            MessageDestination = 0x1234,
            ApplicationLayer = new IONDataStreamMessage { DataStream = new IONDataStream { KeyData = new IONUInt(5) } }
        };

        networkLayer.SetMessagePassword(password);
        byte[] image = Generate(networkLayer);

        // Thirteen fixed header bytes, then the password, then six bytes of message: four before
        // the data stream and two for the unsigned 5.
        Assert.Equal(15 + passwordLength + 4, image.Length);
        // Byte 1 holds the total length; 32000 (0x7D00) and 0x1234 appear with the top bit of
        // their four-byte fields set, which is why the parsed source reads 0x80007D00.
        Assert.Equal([0x00, (byte)image.Length, 0x01, 0x02, passwordFlags, 0x80, 0x00, 0x7D, 0x00, 0x80, 0x00, 0x12, 0x34], image[..13]);
        // The password goes big-endian into its low 2 or 8 bytes: 0x1234 gives 0x12,0x34,
        // 0x1_0000_0000 needs more than four bytes and so takes eight, and zero writes none with a
        // zero flag byte.
        Assert.Equal(BitConverter.GetBytes(password).Reverse().TakeLast(passwordLength), image[13..(13 + passwordLength)]);
        // The last two bytes, 0x21 0x05, are the unsigned 5 in one byte.
        Assert.Equal([0x01, 0x00, 0x00, 0x02, 0x21, 0x05], image[(13 + passwordLength)..]);

        IONNetworkLayer parsed = new();
        Assert.Equal(image.Length, parsed.ParseBinaryImage(image, 0, image.Length));
        Assert.Equal(0x0102, parsed.MessageID);
        Assert.Equal(0x80007D00u, parsed.MessageSource);
        Assert.Equal(image[13..(13 + passwordLength)], parsed.MessagePassword);
        Assert.Equal(5u, (uint)(IONUInt)((IONDataStreamMessage)parsed.ApplicationLayer).DataStream!.KeyData!);
    }

    [Fact]
    public void ProgramsOfSeveralStatementsRoundTrip()
    {
        IONProgram program =
        [
            new IONStatement { Handle = 0x4000, Method = IONMethod.Read },
            new IONStatement { Handle = 0x4001, Method = IONMethod.WriteLabel, ParameterValue = new IONDataStream { KeyData = new IONString("Feeder 1") } },
            new IONStatement { Handle = 0x4002, Method = IONMethod.ReadName }
        ];

        IONNetworkLayer networkLayer = new() { MessageID = 9, ApplicationLayer = new IONDataStreamMessage { DataStream = new IONDataStream { KeyData = program } } };
        byte[] image = Generate(networkLayer);

        // Without a password the header takes 13 bytes and four message bytes follow, so the
        // program's 0x6A key byte sits at offset 17, followed by the first handle 0x4000.
        Assert.Equal([0x6A, 0x40, 0x00, 0x01, 0x00, 0x00], image[17..23]);

        IONNetworkLayer parsed = new();
        parsed.ParseBinaryImage(image, 0, image.Length);
        IONProgram parsedProgram = Assert.IsType<IONProgram>(((IONDataStreamMessage)parsed.ApplicationLayer).DataStream!.KeyData);

        Assert.Equal([(ushort)0x4000, (ushort)0x4001, (ushort)0x4002], parsedProgram.Select(statement => statement.Handle));
        Assert.Equal([IONMethod.Read, IONMethod.WriteLabel, IONMethod.ReadName], parsedProgram.Select(statement => statement.Method));
        Assert.Equal("Feeder 1", ((IONString)parsedProgram[1].ParameterValue!.KeyData!).Value);
        // A statement written without a parameter parses back with a null ParameterValue.
        Assert.Null(parsedProgram[2].ParameterValue);
    }

    [Fact]
    public void ATimeSyncMessageCarriesTheEpochSecondsAsATimeSetRequest()
    {
        IONNetworkLayer networkLayer = new()
        {
            MessageDescriptorTimeSet = IONMessageDescriptorTimeSet.Yes,
            ApplicationLayer = new IONTimeSyncMessage { EpochSeconds = 0x5F000000 }
        };

        byte[] image = Generate(networkLayer);

        // The time-set descriptor shows in byte 4, the byte that carried the password flags above.
        Assert.Equal(0x08, image[4]);
        // The epoch seconds end the image as four big-endian bytes.
        Assert.Equal([0x01, 0x11, 0x5F, 0x00, 0x00, 0x00], image[^6..]);

        IONNetworkLayer parsed = new();
        parsed.ParseBinaryImage(image, 0, image.Length);

        Assert.Equal(IONMessageDescriptorTimeSet.Yes, parsed.MessageDescriptorTimeSet);
        Assert.Equal(0x5F000000u, ((IONTimeSyncMessage)parsed.ApplicationLayer).EpochSeconds);
    }

    [Fact]
    public void NumericsConvertBetweenTheBaseTypes()
    {
        IONNumeric number = new(42);

        // Built from an int, the numeric reports Int as its base type and converts to float or
        // unsigned on request.
        Assert.Equal(IONType.Int, number.BaseType);
        Assert.Equal(42f, ((IONFloat)number.Convert(IONType.Float)).Value);
        Assert.Equal(42u, ((IONUInt)IONNumeric.Convert(number, typeof(IONUInt))).Value);
        Assert.Equal(IONType.Float, ((IONNumeric)IONNumeric.Convert(new IONFloat(2.5f), typeof(IONNumeric))).BaseType);
        // Converting to IONNumeric works from a concrete float but throws for a value that is
        // already an IONNumeric.
        Assert.Throws<InvalidCastException>(() => IONNumeric.Convert(number, typeof(IONNumeric)));

        IONNumericArray array = new([1, 2, 300]);
        Assert.Equal(IONType.IntArray, array.BaseType);
        Assert.Equal([1u, 2u, 300u], (uint[])(IONUIntArray)IONNumeric.Convert(array, typeof(IONUIntArray)));
        // 300 needs two bytes, so each of the three elements takes two: count 3, size 6.
        Assert.Equal([0x6D, 0x36, 0x00, 0x01, 0x00, 0x02, 0x01, 0x2C], Stream(array));
    }
}
