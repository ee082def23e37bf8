using System.Globalization;
using Gemstone.SELProtocol.CSV;
using static Gemstone.SELProtocol.CSV.CSVDocument;

namespace Gemstone.SELProtocol.Events;

/// <summary>
/// Represents the data of a SEL SER/DR/MET/CHIST record.
/// </summary>
public class SELEventHistoryRecord
{
    #region [ Constructors ]

    /// <summary>
    /// Creates a <see cref="SELEventHistoryRecord"/> from a <see cref="ICSVRecord"/>.
    /// </summary>
    /// <param name="csvRecord">The source of the event record.</param>
    /// <remarks>
    /// <paramref name="csvRecord"/> must be obtained from the output of a "SER/DR/MET/CHIST C" command,
    /// as this command contains compressed event records so we know in advance the column labels.
    /// </remarks>
    public SELEventHistoryRecord(ICSVRecord csvRecord)
    {
        Func<string[], string> reader = CreateReader(csvRecord);

        // Convert.ToInt32 turns a missing (null) value into 0 but throws FormatException on text
        // that is not a number.
        EventNumber = Convert.ToInt32(reader(EventNumberLabels));

        Timestamp = ReadTimestamp(reader);

        // A missing EVENT column gives an empty string instead of null.
        EventType = reader(EventTypeLabels) ?? string.Empty;

        // A missing or unparsable value gives NaN, as the property remarks state.
        Location = ToDouble(reader(LocationLabels));
        Frequency = ToDouble(reader(FrequencyLabels));
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets the event number.
    /// </summary>
    public int EventNumber { get; }

    /// <summary>
    /// Gets the timestamp.
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// Gets the type of event.
    /// </summary>
    public string EventType { get; }

    /// <summary>
    /// Gets the fault location.
    /// </summary>
    /// <remarks>
    /// <see cref="double.NaN"/> if no applicable.
    /// </remarks>
    public double Location { get; }

    /// <summary>
    /// Gets the power system frequency.
    /// </summary>
    /// <remarks>
    /// <see cref="double.NaN"/> if no applicable.
    /// </remarks>
    public double Frequency { get; }

    /// <summary>
    /// Order sets section lookup priority: the first label found in any section picks that section.
    /// </summary>
    private static IEnumerable<string> AllLabels =>
        EventNumberLabels
        .Concat(EventTypeLabels)
        .Concat(LocationLabels)
        .Concat(FrequencyLabels)
        .Concat(YearLabels)
        .Concat(MonthLabels)
        .Concat(DayLabels)
        .Concat(HourLabels)
        .Concat(MinuteLabels)
        .Concat(SecondLabels)
        .Concat(MillisecondLabels)
        .Concat(MicrosecondLabels);

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Reads all <see cref="SELEventHistoryRecord"/> from a CSV document.
    /// </summary>
    /// <param name="csv">The CSV document.</param>
    /// <returns>The <see cref="SELEventHistoryRecord"/>s</returns>
    /// <remarks>
    /// <paramref name="csv"/> must be gotten from the output of a "SER/DR/MET/CHIST C" command,
    /// as this command contains compressed event records.
    /// </remarks>
    public static IEnumerable<SELEventHistoryRecord> ReadHistoryRecords(CSVDocument csv)
    {
        // Locate section by finding first found label
        int sectionId = AllLabels
            .Select(csv.FindSection)
            .Where(s => s is not -1)
            .DefaultIfEmpty(-1)
            .First();

        // No known label anywhere means the document has no event section, so no records are
        // returned.
        if (sectionId is -1)
            return [];

        // Records are created lazily; a bad row throws only when enumeration reaches it.
        return csv.GetRecords(sectionId)
            .Select(record => new SELEventHistoryRecord(record));
    }

    private static Func<string[], string> CreateReader(ICSVRecord csvRecord)
    {
        // Returns null when no alias has a value.
        return labels => labels.Select(label => csvRecord[label])
            .FirstOrDefault(value => value is not null);
    }

    /// <summary>
    /// A missing field converts to 0, so a record without YEAR, MONTH or DAY makes the DateTime
    /// constructor throw ArgumentOutOfRangeException. Missing MSEC or USEC just gives 0.
    /// </summary>
    private static DateTime ReadTimestamp(Func<string[], string> reader)
    {
        int year = Convert.ToInt32(reader(YearLabels));
        int month = Convert.ToInt32(reader(MonthLabels));
        int day = Convert.ToInt32(reader(DayLabels));
        int hour = Convert.ToInt32(reader(HourLabels));
        int minute = Convert.ToInt32(reader(MinuteLabels));
        int second = Convert.ToInt32(reader(SecondLabels));
        int millisecond = Convert.ToInt32(reader(MillisecondLabels));
        int microsecond = Convert.ToInt32(reader(MicrosecondLabels));

        return new DateTime(year, month, day, hour, minute, second, millisecond, microsecond);
    }

    private static double ToDouble(string value)
    {
        return double.TryParse(value, CultureInfo.InvariantCulture, out double result) ? result : double.NaN;
    }

    #endregion

    #region [ Static ]

    // Static Fields

    private static string[] EventNumberLabels { get; } = ["EVENT_NUM", "REF_NUM"];
    private static string[] EventTypeLabels { get; } = ["EVENT"];
    /// <summary>
    /// Aliases are tried in listed order, so LOCATION wins over FAULT_LOC when both are present.
    /// </summary>
    private static string[] LocationLabels { get; } = ["LOCATION", "FAULT_LOC"];
    private static string[] FrequencyLabels { get; } = ["FREQUENCY", "FREQ"];
    private static string[] YearLabels { get; } = ["YEAR"];
    private static string[] MonthLabels { get; } = ["MONTH"];
    private static string[] DayLabels { get; } = ["DAY"];
    private static string[] HourLabels { get; } = ["HOUR"];
    private static string[] MinuteLabels { get; } = ["MIN"];
    private static string[] SecondLabels { get; } = ["SEC"];
    private static string[] MillisecondLabels { get; } = ["MSEC"];
    private static string[] MicrosecondLabels { get; } = ["USEC"];

    #endregion
}
