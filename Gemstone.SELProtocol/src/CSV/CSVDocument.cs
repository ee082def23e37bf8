using System.Globalization;
using Gemstone.StringExtensions;

namespace Gemstone.SELProtocol.CSV;

// An interpreter of CSV data, following the SEL dialect (non RFC 4180 compliant).
public class CSVDocument(string csv)
{
    // SOURCE: https://docs.selinc.com/SELStandards/Message_CSV.html
    //  1. Delimiters
    //     Multiple records are separated by commas ( , ).
    //     Line feeds ( <LF> ) may be inserted for readability
    //     without any effect on the meaning of the message.
    //  2. Allowable Values
    //     The only characters allowed in the CSV data field are ASCII printable
    //     characters (such as alphanumeric and/or punctuation characters) with a
    //     decimal value of 32–126. Other characters cannot be entered and may cause
    //     unexpected behavior.
    //  3. Quotes
    //     A data field may optionally be surrounded by quotes ( " ), though quotes
    //     are not are legal inside a data field. However, a quote in the range 32–126
    //     that is not the first character of the data field counts as a legal part of
    //     the data field, but the entire field (including quotes) will be treated
    //     literally, since it is surrounded by quotes.
    //     For example, SHO TAR if typed on a relay word bit serial would have a data
    //     field of " 87R " (including quotes) but the interpreted value of that data
    //     field would literally be "87R" (including the quote characters).
    //     Parentheses () on the other hand would be interpreted as part of the data.
    //  4. Checksum
    //     After these rules are applied, the data is followed by a sentinel character
    //     ( * ) and then a 4-byte checksum. The checksum consists of the 4 ASCII
    //     characters indicating the hexadecimal representation of the 2-byte binary
    //     checksum. The checksum algorithm is a sum of all characters in the message
    //     (including the sentinel character) included in the range 32–126.

    #region [ Device Objects ]
    #endregion

    #region [ Public Methods ]
    // Get the number of CSV sections.
    public int SectionCount
    {
        get
        {
            // Parsing is deferred to first access and runs once; a malformed line throws
            // InvalidDataException from here or any other public member.
            Parse();
            return Sections.Count;
        }
    }

    // Finds the index of the section containing the specified field.
    // Returns -1 if not found.
    public int FindSection(string fieldName)
    {
        Parse();

        // Returns the first section whose header has the field, so a name repeated across sections
        // always resolves to the earliest one.
        return Sections
            .Select((section, index) => (section: section.Header, index))
            .Where(section => section.section.FieldLookup.ContainsKey(fieldName))
            .Select(section => section.index)
            .DefaultIfEmpty(-1)
            .First();
    }

    // Gets the fields in the CSV data in the specified section.
    public IReadOnlyList<string> GetFields(int section)
    {
        Parse();
        ThrowIfOutOfRange(section);

        return Sections[section].Header.Labels;
    }

    // Gets the records in the CSV data in the specified section.
    public IReadOnlyList<ICSVRecord> GetRecords(int section)
    {
        Parse();
        ThrowIfOutOfRange(section);

        return Sections[section].Records;
    }
    #endregion

    #region [ Private ]

    // Private Types
    private class Section(Header header, List<Record> records)
    {
        public Header Header { get; } = header;

        public IReadOnlyList<Record> Records { get; } = records.AsReadOnly();
    }

    private class Header
    {
        public Header(IEnumerable<Token> tokens)
        {
            Labels = tokens
                .Select(token => token.Text)
                .ToList()
                .AsReadOnly();

            // ToDictionary throws ArgumentException on a repeated label, so a header line with
            // duplicate field names fails the whole parse.
            FieldLookup = tokens
                .Select((token, index) => (text: token.Text, index))
                .ToDictionary(field => field.text, field => field.index)
                .AsReadOnly();
        }

        public IReadOnlyList<string> Labels { get; }

        public IReadOnlyDictionary<string, int> FieldLookup { get; }

    }

    private class Record : ICSVRecord
    {
        public Record(Header header, IEnumerable<Token> values)
        {
            Header = header;
            Values = values
                .Select(token => token.Text)
                .ToList()
                .AsReadOnly();
        }

        private Header Header { get; }

        private IReadOnlyList<string> Values { get; }

        /// <summary>
        /// Out-of-range indexes yield null instead of throwing, so records shorter than expected
        /// read as missing values.
        /// </summary>
        public string this[int index] => index < 0 || index >= Values.Count ? null : Values[index];

        // Adding the indexer with the string argument is required for this class
        // to behave appropriately when looked up by the compiler as an `ICSVRecord`.
        public string this[string name]
        {
            get
            {
                // Unknown field names yield null, matching the integer indexer's out-of-range
                // behaviour.
                if (!Header.FieldLookup.TryGetValue(name, out int index))
                    return null;

                return this[index];
            }
        }
    }

    // CSV Tokenizing
    private class Token(string text, int start, int end)
    {
        public string Text { get; } = text;
        public int Start { get; } = start;
        public int End { get; } = end;
    }

    // CSV Text
    private string csvText = csv;

    private List<Section> Sections { get; } = [];

    private bool IsParsed { get; set; }

    // Tokenize and group lines into sections.
    private void Parse()
    {
        if (IsParsed)
            return;

        Header header = null;
        List<Record> records = [];

        foreach (List<Token> tokens in GetLines())
        {
            // A header consisting of one empty field is replaced by the next line instead of
            // opening a section.
            if (header is null || IsEmptyHeader(header))
            {
                // Start a new section
                header = new Header(tokens);
                continue;
            }

            // A line belongs to the current section only when its field count equals the header's;
            // any other count closes the section and becomes the next header.
            if (header.Labels.Count == tokens.Count)
            {
                // Add to records for current section
                records.Add(new Record(header, tokens));
                continue;
            }

            // Add needed empty section because they can appear in the response
            // when there are multiple sections in the CSV data.
            Sections.Add(new Section(header, records));
            header = new Header(tokens);
            records = [];
        }

        // The last section is added here since no later line closes it; an empty document yields
        // zero sections.
        if (header is not null && !IsEmptyHeader(header))
            Sections.Add(new Section(header, records));

        IsParsed = true;
    }

    // Tokenize into lines of tokens
    private List<List<Token>> GetLines()
    {
        List<List<Token>> lines = [];
        List<Token> line = [];

        int tokenStart = 0;

        while (true)
        {
            Token token = ParseToken(tokenStart);
            line.Add(token);

            int nextTokenStart = token.End + 1;
            // Zero stands for end of text, so a final token with no trailing comma ends the line.
            int nextChar = nextTokenStart < csvText.Length ? csvText[nextTokenStart] : 0;

            // Expected: comma if more tokens on line
            if (nextChar == ',')
            {
                tokenStart = nextTokenStart + 1;
                continue;
            }

            // No comma - end of line; empty lines are skipped
            if (!IsEmptyLine(line))
            {
                // Valid line of CSV; add and continue to next line
                Validate(line);
                lines.Add(line);
            }

            // Skips any run of CR and LF, so CRLF, LF and blank lines all separate lines the same
            // way.
            int nextLineStart = csvText.IndexOfNot(['\r', '\n'], nextTokenStart);

            if (nextLineStart == -1)
                break;

            line = [];
            tokenStart = nextLineStart;
        }

        return lines;
    }

    private Token ParseToken(int start)
    {
        // A comma at end of text still yields a token, here an empty one positioned at the end.
        if (start >= csvText.Length)
            return new Token(string.Empty, csvText.Length, csvText.Length);

        return csvText[start] == '"'
            ? ParseQuotedToken(start)
            : ParseSimpleToken(start);
    }

    private Token ParseSimpleToken(int start)
    {
        int commaOrEOLIndex = csvText.IndexOfAny([',', '\r', '\n'], start);
        int end = commaOrEOLIndex >= 0 ? commaOrEOLIndex : csvText.Length;
        // End is inclusive, so for "AB,C" starting at 0 the token is "AB" with End 1, and the
        // caller looks for the comma at 2.
        return new Token(csvText[start..end], start, end - 1);
    }

    private Token ParseQuotedToken(int start)
    {
        Span<char> terminators = [',', '\r', '\n'];
        int textStart = start + 1;

        // If no termination by comma or EOL, then assume string ends with EOF.
        int coreEnd = csvText.Length;

        for (int currIndex = textStart; currIndex < csvText.Length; ++currIndex)
        {
            char ch = csvText[currIndex];

            // Note: processing this way only works if $CQ escape for `/` was set to
            // `"` (the default). For all other cases, use slashes for enclosures.
            if (ch != '\"')
                continue;

            // Treating end of text as a line break lets a closing quote on the last character end
            // the token.
            char nextCh = (currIndex + 1 < csvText.Length ? csvText[currIndex + 1] : '\r');

            if (terminators.Contains(nextCh))
            {
                coreEnd = currIndex;
                break;
            }

            int nextQuoteIndex = csvText.IndexOf('\"', currIndex + 1);

            if (nextQuoteIndex == -1)
                throw new InvalidDataException("Unmatched quote in data field");

            // '\n', '\r' OK if no comma has occurred yet
            terminators = terminators[..1];
            currIndex = nextQuoteIndex;
        }

        int end = Math.Min(coreEnd, csvText.Length - 1);
        // The text excludes both quotes, while End is the closing quote, so the caller finds the
        // delimiter right after it.
        return new Token(csvText[textStart..coreEnd], start, end);
    }

    private void Validate(List<Token> line)
    {
        if (line.Count <= 1)
            throw new InvalidDataException("No checksum found");

        int start = line[0].Start;
        // The sum stops at the start of the checksum token, so it covers the preceding comma and
        // any quotes but not the checksum itself.
        int end = line[^1].Start;

        // Checksum includes all bytes up to, but not including, checksum and
        // does not include packet start or end delimiters.
        ushort checksum = (ushort)Enumerable.Range(start, end - start)
            .Sum(i => csvText[i]);

        string calculatedChecksumText = checksum.ToString("x4", CultureInfo.InvariantCulture);
        string parsedChecksumText = line[^1].Text;

        // Hex case is ignored, so "1A2B" and "1a2b" both match.
        if (!calculatedChecksumText.Equals(parsedChecksumText, StringComparison.InvariantCultureIgnoreCase))
            throw new InvalidDataException($"Checksum mismatch - computed: {calculatedChecksumText}, parsed: {parsedChecksumText}");

        // Remove checksum from line
        line.RemoveAt(line.Count - 1);
    }

    private static bool IsEmptyHeader(Header header) =>
        header.Labels.Count == 1 && header.Labels[0] == string.Empty;

    private static bool IsEmptyLine(List<Token> line) =>
        line.Count == 1 && line[0].Text == string.Empty;

    private void ThrowIfOutOfRange(int section)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(section, 0, nameof(section));
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(section, Sections.Count, nameof(section));
    }

    #endregion
}
