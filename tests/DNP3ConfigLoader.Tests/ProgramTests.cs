using System.Xml.Linq;
using DNP3ConfigLoader.TableOperations;

namespace DNP3ConfigLoader.Tests;

/// <summary>
/// One run of the loader over the stand-in host's layout, shared by the job tests.
/// </summary>
public sealed class FirstRun : IDisposable
{
    public FirstRun()
    {
        Host = new HostRun();
        // Running in the constructor means the loader executes once for the whole class, and a
        // failure here fails every test that uses the fixture.
        Output = Host.Run();
    }

    public HostRun Host { get; }

    public string Output { get; }

    public void Dispose() => Host.Dispose();
}

public class ProgramTests(FirstRun run) : IClassFixture<FirstRun>
{
    private HostRun Host => run.Host;

    [Fact]
    public void CimExportBecomesDeviceCsvAndOneTagMapPerRtu()
    {
        // The file's trailing newline is trimmed first, so splitting on '\n' gives exactly one
        // entry per CSV line with no empty last entry.
        Assert.Equal(
        [
            "Name,Substation,Connection,TagMapFileName",
            "RTU1,North Sub,127.0.0.1:20006,tagmaps/RTU1-tagmap.csv",
            "RTU2,RTU2,127.0.0.2:20006,tagmaps/RTU2-tagmap.csv"
        ], Host.ReadFile("Devices.csv").TrimEnd().Split('\n'));

        // Discrete becomes doubleBitBinary, the accumulator is left out, blank columns take their defaults.
        Assert.Equal(
        [
            "MapType,DNPIndex,TagName,AlternateTag,Scale,Negate,Concatenate,InvertSBit,InvertXBit",
            "analog,0,RTU1 MW,RTU1.MW,2.5,TRUE,FALSE,FALSE,FALSE",
            "analog,1,RTU1 MVAR,RTU1.MVAR,1.0,FALSE,FALSE,FALSE,FALSE",
            "doubleBitBinary,10,RTU1 BKR1,RTU1.BKR1,1.0,FALSE,TRUE,TRUE,FALSE",
            "doubleBitBinary,12,RTU1 BKR2,RTU1.BKR2,1.0,FALSE,FALSE,FALSE,TRUE"
        ], Host.ReadFile("tagmaps/RTU1-tagmap.csv").TrimEnd().Split('\n'));

        // A header and a single row, so RTU2 contributes one mapped point.
        Assert.Equal(2, Host.ReadFile("tagmaps/RTU2-tagmap.csv").TrimEnd().Split('\n').Length);
    }

    [Fact]
    public void DeviceCsvBecomesRecordsAdaptersAndXmlFiles()
    {
        Assert.Contains("DNP3 Configuration Loader complete!", run.Output);

        (string name, long historianID, string connectionString) = Host.Query("SELECT Name, HistorianID, ConnectionString FROM Device WHERE Acronym = 'RTU1-DNP3'",
            reader => (reader.GetString(0), reader.GetInt64(1), reader.GetString(2))).Single();

        Assert.Equal("North Sub", name);
        // Count reads the first column of the single result row, so here it yields the PPA
        // historian's ID rather than a count of rows.
        Assert.Equal(Host.Count("SELECT ID FROM Historian WHERE Acronym = 'PPA'"), historianID);
        Assert.Contains(@"CommsFilePath=dnp3config\RTU1-DNP3-config.xml", connectionString);

        // Ten measurements for RTU1 in point order: the MW point's scale 2.5 with Negate TRUE
        // gives multiplier -2.5, each point gets a !FLAGS companion, and the concatenated BKR1
        // adds CV1 and CV2 for its LOW and HIGH halves.
        Assert.Equal(
        [
            "RTU1-DNP3-AV1 RTU1_MW -2.5",
            "RTU1-DNP3-AV2 RTU1_MW!FLAGS 1",
            "RTU1-DNP3-AV3 RTU1_MVAR 1",
            "RTU1-DNP3-AV4 RTU1_MVAR!FLAGS 1",
            "RTU1-DNP3.RTU1_BKR1-CV1 RTU1_BKR1!LOW 1",
            "RTU1-DNP3.RTU1_BKR1-CV2 RTU1_BKR1!HIGH 1",
            "RTU1-DNP3-DV1 RTU1_BKR1 1",
            "RTU1-DNP3-AV5 RTU1_BKR1!LOW!FLAGS 1",
            "RTU1-DNP3-DV2 RTU1_BKR2 1",
            "RTU1-DNP3-AV6 RTU1_BKR2!FLAGS 1"
        ], Host.Query("SELECT SignalReference, PointTag, Multiplier FROM Measurement m JOIN Device d ON m.DeviceID = d.ID WHERE d.Acronym = 'RTU1-DNP3' ORDER BY PointID",
            reader => $"{reader.GetString(0)} {reader.GetString(1)} {reader.GetDouble(2)}"));

        // Three filter adapters and one action adapter, the action adapter named after the
        // concatenated BKR1 point.
        Assert.Equal(["DNP3!S-BIT-INVERTER", "DNP3!STATE-FLAGS-TRANSFERER", "DNP3!X-BIT-INVERTER"],
            Host.Query("SELECT AdapterName FROM CustomFilterAdapter ORDER BY AdapterName", reader => reader.GetString(0)));
        Assert.Equal(["RTU1-DNP3.RTU1_BKR1!CONCAT-CALC"], Host.Query("SELECT AdapterName FROM CustomActionAdapter", reader => reader.GetString(0)));
        // Two devices plus three filter adapters plus one action adapter.
        Assert.Equal(2 + 3 + 1, Host.Count("SELECT COUNT(*) FROM Runtime"));

        XDocument config = XDocument.Parse(Host.ReadFile("dnp3config/RTU1-DNP3-config.xml"));
        Assert.Equal("127.0.0.1", config.Descendants("host").Single().Value);
        Assert.Equal("20006", config.Descendants("port").Single().Value);

        XDocument mapping = XDocument.Parse(Host.ReadFile("dnp3config/RTU1-DNP3-mapping.xml"));
        // Index 11 appears although no tag-map row names it, next to the concatenated BKR1 at 10;
        // the analog map holds only 0 and 1 because the accumulator was left out.
        Assert.Equal(["10", "11", "12"], mapping.Descendants("doubleBitBinaryMap").Elements().Select(element => (string)element.Attribute("index")!));
        Assert.Equal(["0", "1"], mapping.Descendants("analogMap").Elements().Select(element => (string)element.Attribute("index")!));
        Assert.All(mapping.Descendants("mapping"), element => Assert.Equal("PPA", (string)element.Attribute("source")!));
    }

    [Fact]
    public void AdapterInitializationSendsOneInitPerAcronym()
    {
        string[] commands = Host.ReadFile("console-commands.log").TrimEnd().Split('\n');

        // Six commands, matching the six runtime entries counted above, and the output reports the
        // same six.
        Assert.Equal(6, commands.Length);
        Assert.Contains("init RTU1-DNP3", commands);
        Assert.Contains("init RTU2-DNP3", commands);
        Assert.Contains("init RTU1-DNP3.RTU1_BKR1!CONCAT-CALC", commands);
        Assert.Contains("Initialized 6 adapters.", run.Output);
    }

    [Fact]
    public void SecondRunWritesNoNewRows()
    {
        using HostRun host = new();
        host.Run();
        // Row counts of each table the loader writes, plus the newest measurement UpdatedOn,
        // joined into one string so a single comparison catches both new rows and rewritten
        // measurements.
        const string counts = "SELECT (SELECT COUNT(*) FROM Device) || ',' || (SELECT COUNT(*) FROM Measurement) || ',' || (SELECT COUNT(*) FROM CustomFilterAdapter) || ',' || (SELECT COUNT(*) FROM CustomActionAdapter) || ',' || (SELECT COUNT(*) FROM Runtime) || ',' || (SELECT MAX(UpdatedOn) FROM Measurement)";
        string before = host.Query(counts, reader => reader.GetString(0)).Single();

        host.Run();

        Assert.Equal(before, host.Query(counts, reader => reader.GetString(0)).Single());
    }

    [Fact]
    public void ShorterTagMapRemovesHigherIndexMeasurements()
    {
        using HostRun host = new();
        host.Run();
        string export = Path.Combine(host.Directory, "DNP_openPDC_config_from_CIM.csv");
        // Removing every BKR2 line shortens RTU1's tag map, so the next run has to delete the
        // measurements that came from it.
        File.WriteAllLines(export, File.ReadAllLines(export).Where(line => !line.Contains("BKR2")));

        host.Run();

        Assert.Equal(0, host.Count("SELECT COUNT(*) FROM Measurement WHERE SignalReference IN ('RTU1-DNP3-DV2', 'RTU1-DNP3-AV6')"));
        // The ten RTU1 measurements of a full run, less DV2 and AV6, leave eight.
        Assert.Equal(8, host.Count("SELECT COUNT(*) FROM Measurement m JOIN Device d ON m.DeviceID = d.ID WHERE d.Acronym = 'RTU1-DNP3'"));
    }

    [Fact]
    public void AScaleThatIsNoNumberKeepsTheDefaultOfOne()
    {
        using HostRun host = new();
        string export = Path.Combine(host.Directory, "DNP_openPDC_config_from_CIM.csv");
        // The empty column after RTU1.MVAR is its Scale; text that isn't a number there should
        // leave AV3, the MVAR value point, with multiplier 1.
        File.WriteAllText(export, File.ReadAllText(export).Replace("RTU1.MVAR,,", "RTU1.MVAR,n/a,"));

        host.Run();

        Assert.Equal(1, host.Query("SELECT Multiplier FROM Measurement WHERE SignalReference = 'RTU1-DNP3-AV3'", reader => reader.GetDouble(0)).Single());
    }

    [Fact]
    public void MissingHistorianStopsTheRun()
    {
        using HostRun host = new();
        // Query runs the DELETE; the reader yields no rows, so the lambda is never called.
        host.Query("DELETE FROM Historian WHERE Acronym = 'PPA'", reader => 0);

        Exception ex = Assert.Throws<Exception>(() => host.Run());

        Assert.Equal("Failed to load historian record for target source: \"PPA\"", ex.Message);
        // No Device row is left behind by the failed run.
        Assert.Equal(0, host.Count("SELECT COUNT(*) FROM Device"));
    }

    /// <summary>
    /// The index is the number after the two letters following the last dash, so the dotted name's
    /// CV1 gives 1; no dash, no digits, non-digits or null all give -1.
    /// </summary>
    [Theory]
    [InlineData("RTU1-DNP3-AV12", 12)]
    [InlineData("RTU1-DNP3.RTU1_BKR1-CV1", 1)]
    [InlineData("NODASH", -1)]
    [InlineData("RTU1-DNP3-AV", -1)]
    [InlineData("RTU1-DNP3-AVX", -1)]
    [InlineData(null, -1)]
    public void SignalReferenceIndexIsTheNumberAfterTheTwoLetterSuffix(string? signalReference, int index) =>
        Assert.Equal(index, MeasurementOperations.ParseSignalReferenceIndex(signalReference));
}
