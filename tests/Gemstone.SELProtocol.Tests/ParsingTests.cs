/*
 * Checks the parsing helpers offline on fixed text. Checksummed CSV is split into sections and
 * records, event history records are read from it, a hint detector is fed one character at a time,
 * and modem result codes are converted to and from their messages.
 */
using Gemstone.SELProtocol.CSV;
using Gemstone.SELProtocol.Events;
using Gemstone.SELProtocol.Serial;

namespace Gemstone.SELProtocol.Tests;

/// <summary>
/// SEL CSV, event history records, response hints and AT Hayes result codes.
/// </summary>
public class ParsingTests
{
    /// <summary>
    /// Appends the SEL CSV checksum: the sum of the characters up to the checksum field, in hex.
    /// </summary>
    private static string Line(string fields) =>
        $"{fields},\"{(ushort)(fields + ",").Sum(c => c):X4}\"\r\n";

    /// <summary>
    /// Holds two sections: the device line, then a header with two records. Each line's checksum is
    /// the 16-bit sum of its characters plus the comma, so the single field "A" sums 34+65+34+44 =
    /// 177, written 00B1.
    /// </summary>
    private static readonly string s_history =
        Line("\"FID=SEL-751-R100\"") +
        Line("\"EVENT_NUM\",\"YEAR\",\"MONTH\",\"DAY\",\"HOUR\",\"MIN\",\"SEC\",\"MSEC\",\"EVENT\",\"LOCATION\",\"FREQ\"") +
        Line("7,2026,3,14,15,9,26,535,\"AG T\",12.5,60.02") +
        Line("6,2026,3,1,0,0,1,2,\"TRIP\",$$$$$$,59.9");

    [Fact]
    public void ParsesSectionsFieldsAndRecordsOfChecksummedCsv()
    {
        CSVDocument csv = new(s_history);

        Assert.Equal(2, csv.SectionCount);
        Assert.Equal(["FID=SEL-751-R100"], csv.GetFields(0));
        Assert.Equal(1, csv.FindSection("EVENT"));
        Assert.Equal(-1, csv.FindSection("MISSING"));
        Assert.Equal("AG T", csv.GetRecords(1)[0]["EVENT"]);
        // A record can be indexed by position as well as by header name.
        Assert.Equal("7", csv.GetRecords(1)[0][0]);
        // Index 11 is past the eleven fields, and it reads as null rather than throwing.
        Assert.Null(csv.GetRecords(1)[0][11]);
    }

    [Fact]
    public void ABadChecksumIsInvalidData()
    {
        // 0000 cannot match the sum of these characters. The constructor doesn't throw, and the
        // mismatch surfaces only when the sections are first read.
        CSVDocument csv = new("\"EVENT\",\"0000\"\r\n");

        InvalidDataException ex = Assert.Throws<InvalidDataException>(() => csv.SectionCount);

        Assert.StartsWith("Checksum mismatch", ex.Message);
    }

    [Fact]
    public void ReadsEventHistoryRecords()
    {
        SELEventHistoryRecord[] records = SELEventHistoryRecord.ReadHistoryRecords(new CSVDocument(s_history)).ToArray();

        Assert.Equal(2, records.Length);
        Assert.Equal(7, records[0].EventNumber);
        Assert.Equal(new DateTime(2026, 3, 14, 15, 9, 26, 535), records[0].Timestamp);
        Assert.Equal("AG T", records[0].EventType);
        Assert.Equal(12.5, records[0].Location);
        Assert.Equal(60.02, records[0].Frequency);
        // The $$$$$$ location is not a number and parses to NaN.
        Assert.True(double.IsNaN(records[1].Location));
    }

    [Theory]
    [InlineData("\r\n\r\nPassword: ? ", SELProtocolHint.PasswordPrompt)]
    [InlineData("\nInvalid Password\r\n=>", SELProtocolHint.InvalidPassword)]
    [InlineData("#000 Ready to send file", SELProtocolHint.FileTransfer)]
    [InlineData("Invalid Password\r\nNote: Password: ?", SELProtocolHint.PasswordPrompt)]
    public void DetectsHintsAnywhereInAReply(string reply, SELProtocolHint expected)
    {
        // One detector is fed the reply character by character and keeps state between calls, and
        // the assertion takes the last hint it returns.
        SELHintDetector detector = new();

        // The last hint of the reply: a marker is found after other text and after another marker.
        Assert.Equal(expected, reply.Select(detector.CheckForHint).LastOrDefault(hint => hint != SELProtocolHint.None));
    }

    [Fact]
    public void TranslatesATHayesCodesAndMessages()
    {
        Assert.Equal(ATHayesResultCode.Connect9600, ATHayesResultMessage.GetCode("CONNECT 9600"));
        Assert.Equal("NO CARRIER", ATHayesResultMessage.GetMessage(ATHayesResultCode.NoCarrier));
        Assert.True(ATHayesResultMessage.IsConnectCode(ATHayesResultCode.Connect1200_75));
        Assert.False(ATHayesResultMessage.IsConnectCode(ATHayesResultCode.Busy));
        // Matching is exact, so a trailing space makes the text unknown.
        Assert.Throws<ArgumentOutOfRangeException>(() => ATHayesResultMessage.GetCode("CONNECT 9600 "));
    }
}
