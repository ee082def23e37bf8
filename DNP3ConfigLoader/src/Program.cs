/*
 * Runs the whole load in a fixed order: it builds the settings, finds the openPDC config file
 * through the registry, and opens the database from that file's ConnectionString and
 * DataProviderString entries. It then looks up the node, historian, DNP3 protocol and signal type
 * IDs and bundles them into ProcessParameters, which every later step reads. Finally it creates
 * the SQL Server indexes, runs the CIM export step when a path is set, runs the device CSV step,
 * and optionally initializes adapters. Any lookup that finds nothing throws and stops the run
 * before any record is written.
 */
using Gemstone.Data;
using Gemstone.IO;
using Gemstone.StringExtensions;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;

namespace DNP3ConfigLoader;

internal class Program
{
    /// <summary>
    /// Fills ConfigFileNameTemplate to give the file name "openPDC.exe.config".
    /// </summary>
    public const string HostService = "openPDC";
    public const string DefaultInstallPath = @"C:\Program Files\openPDC\";
    public const string ConfigFileNameTemplate = "{0}.exe.config";

    /// <summary>
    /// Holds the config path after its first use so the registry is read at most once per run.
    /// </summary>
    private static string s_configFilePath;

    /// <summary>
    /// Path.Combine never returns null, so after the first access GetConfigFilePath is not called
    /// again.
    /// </summary>
    private static string ConfigFilePath => s_configFilePath ??= GetConfigFilePath();

    private static string GetConfigFilePath()
    {
        using RegistryKey rootKey = Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Grid Protection Alliance\openPDC");
        // If the registry key is missing or InstallPath is not a string, the default path is used,
        // giving "C:\Program Files\openPDC\openPDC.exe.config".
        return Path.Combine(rootKey?.GetValue("InstallPath") as string ?? DefaultInstallPath, string.Format(ConfigFileNameTemplate, HostService));
    }

    /// <summary>
    /// Maps provider strings that name System.Data.SQLite or System.Data.SqlClient to their
    /// Microsoft.Data equivalents, matched by substring. Any other string is passed through
    /// unchanged.
    /// </summary>
    private static string GetCoreDataProviderString(string dataProviderString)
    {
        if (dataProviderString.Contains("System.Data.SQLite"))
            return "AssemblyName=Microsoft.Data.Sqlite; ConnectionType=Microsoft.Data.Sqlite.SqliteConnection";
        
        if (dataProviderString.Contains("System.Data.SqlClient"))
            return "AssemblyName=Microsoft.Data.SqlClient; ConnectionType=Microsoft.Data.SqlClient.SqlConnection";

        return dataProviderString;
    }

    private static AdoDataConnection OpenConnection()
    {
        if (!File.Exists(ConfigFilePath))
            throw new InvalidOperationException($"openPDC configuration database cannot be opened, config file \"{ConfigFilePath}\" cannot be found.");

        // The database settings come from the openPDC host's own config file, not from
        // settings.ConnectionString.
        XDocument document = XDocument.Load(ConfigFilePath);

        // Scans the add elements under every systemSettings element, matches the name attribute
        // case-insensitively, and takes the first match.
        string connectionString = document
            .Descendants("systemSettings")
            .SelectMany(systemSettings => systemSettings.Elements("add"))
            .Where(element => "ConnectionString".Equals((string)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))
            .Select(element => (string)element.Attribute("value"))
            .FirstOrDefault();

        // Throws an ArgumentNullException when no ConnectionString entry exists, so no connection
        // is attempted.
        ArgumentNullException.ThrowIfNull(connectionString, nameof(connectionString));
        
        string dataProviderString = document
            .Descendants("systemSettings")
            .SelectMany(systemSettings => systemSettings.Elements("add"))
            .Where(element => "DataProviderString".Equals((string)element.Attribute("name"), StringComparison.OrdinalIgnoreCase))
            .Select(element => (string)element.Attribute("value"))
            .FirstOrDefault();

        ArgumentNullException.ThrowIfNull(dataProviderString, nameof(dataProviderString));

        // Splits the connection string into a key/value dictionary so single keys can be set, then
        // rejoins it below.
        Dictionary<string, string> parsedString = connectionString.ParseKeyValuePairs();

        // For SQL Server's provider these two keys are added, or overwrite whatever the config
        // file's connection string held; other providers reject them.
        if (dataProviderString.Contains("SqlClient"))
        {
            parsedString["Trusted_Connection"] = "true";
            parsedString["TrustServerCertificate"] = "true";
        }

        connectionString = parsedString.JoinKeyValuePairs();

        // The connection uses the rewritten connection string together with the translated
        // provider string.
        return new AdoDataConnection(connectionString, GetCoreDataProviderString(dataProviderString));
    }

    private static void Main()
    {
        // Times the whole run, including settings load and database work, for the runtime report
        // at the end.
        Stopwatch stopwatch = Stopwatch.StartNew();

        // Load settings
        Settings settings = LoadSettings();

        Console.WriteLine("Starting DNP3 Configuration Loader...");
        Console.WriteLine("    Parameters:");
        Console.WriteLine($"        Device CSV File Path: {settings.DeviceCSVFilePath}");
        Console.WriteLine($"        Database Connection String: {settings.ConnectionString}");
        Console.WriteLine($"        Target Source: {settings.TargetSource}");
        Console.WriteLine($"        Company Acronym: {settings.CompanyAcronym}");
        Console.WriteLine($"        IEEE C37.118 Version: {settings.IEEEC37_118Version}");
        Console.WriteLine($"        Map Quality to State Flags: {settings.MapQualityToStateFlags}");
        Console.WriteLine($"        Publish Flags as Separate Measurements: {settings.PublishFlagsAsSeparateMeasurements}");
        Console.WriteLine($"        Tag Match Pattern: {settings.TagMatchPattern}");
        Console.WriteLine($"        Quality Tag Suffix: {settings.QualityTagSuffix}");
        Console.WriteLine($"        Polling Interval: {settings.PollingInterval:N2} seconds");
        Console.WriteLine($"        Output Directory: {settings.OutputDirectory}");
        Console.WriteLine($"        Template Directory: {settings.TemplateDirectory}");
        Console.WriteLine($"        openPDC Console Path: {settings.OpenPDCConsolePath}");
        Console.WriteLine($"        Initialize Adapter: {settings.InitializeAdapters}");
        Console.WriteLine();

        Console.WriteLine("Opening database connection...");

        using AdoDataConnection connection = OpenConnection();

        // Prefers the node named "Default" and falls back to any node only if that query yields no
        // value.
        Guid? defaultNodeID = connection.ExecuteScalar<Guid?>("SELECT ID FROM Node WHERE Name = 'Default'");

        // If there's no node configured with the name "Default", just load the first available node
        if (!defaultNodeID.HasValue)
            defaultNodeID = connection.ExecuteScalar<Guid?>("SELECT TOP 1 ID FROM Node");

        // Stops the run here if the Node table gave no ID at all.
        if (!defaultNodeID.HasValue)
            throw new Exception("Failed to load default node ID");

        // The historian is matched by its acronym, for example "PPA" with the default settings,
        // and a result of 0 is treated as not found.
        int historianID = connection.ExecuteScalar<int>("SELECT ID FROM Historian WHERE Acronym = {0}", settings.TargetSource);

        if (historianID == 0)
            throw new Exception($"Failed to load historian record for target source: \"{settings.TargetSource}\"");

        int protocolID = connection.ExecuteScalar<int>("SELECT ID FROM Protocol WHERE Acronym = 'DNP3'");

        if (protocolID == 0)
            throw new Exception("Failed to load DNP3 protocol ID");

        // Unlike the historian and protocol IDs, these three IDs are not checked for 0 before use.
        Dictionary<string, int> signalTypeIDs = new()
        {
            ["ALOG"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'ALOG'"), // Analog type
            ["DIGI"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'DIGI'"), // Digital type
            ["CALC"] = connection.ExecuteScalar<int>("SELECT ID FROM SignalType WHERE Acronym = 'CALC'")  // Calculated type
        };

        // The constructor creates the output and tag map directories and reads the three template
        // files, so a missing template throws before any index or record is written.
        ProcessParameters processParameters = new(settings, connection, defaultNodeID.Value, historianID, protocolID, signalTypeIDs);

        // Indexes are created before either processing step runs.
        CreateIndexes(connection);

        // LoadSettings always sets an absolute path here, so with those settings the CIM step
        // always runs.
        if (!string.IsNullOrEmpty(settings.CIMExportFilePath))
        {
            Console.WriteLine("Processing CIM export file...");
            CIMExportProcessor.ProcessCIMExportFile(processParameters);
        }

        Console.WriteLine("Processing device CSV file...");
        // The device CSV is processed on every run, after any CIM processing.
        DeviceCSVProcessor.ProcessDeviceCSV(processParameters);
        Console.WriteLine();

        // The using declaration keeps the connection open until Main returns, so adapter
        // initialization below still has it.
        Console.WriteLine("Closing database connection...");

        // Initialize local openPDC instance explicitly if adapters are updated.
        // Certain items are compiled into C# directly from the template files which explicitly
        // require openPDC to be restarted in order to recompile the adapters
        if (settings.InitializeAdapters)
            AdapterInitializer.InitializeAdapters(processParameters);    

        stopwatch.Stop();
        Console.WriteLine(); 
        Console.WriteLine("DNP3 Configuration Loader complete!");
        Console.WriteLine($"    Total runtime: {stopwatch.Elapsed.TotalSeconds:N2} seconds");
        Console.WriteLine();
    }
    
    /// <summary>
    /// Sets values in code. Any property not listed, such as DefaultAccessID or
    /// CommandDelayMilliseconds, keeps its default from Settings. CIMExportFilePath is the one
    /// value that differs from its class default, which is empty.
    /// </summary>
    private static Settings LoadSettings()
    {
        return new Settings
        {
            CIMExportFilePath = FilePath.GetAbsolutePath("DNP_openPDC_config_from_CIM.csv"),
            DeviceCSVFilePath = "Devices.csv",
            DefaultDNP3Port = 20006,
            ConnectionString = "Data Source=.\\SQLEXPRESS; Initial Catalog=openPDC; Integrated Security=SSPI",
            TargetSource = "PPA",
            CompanyAcronym = "DOM",
            IEEEC37_118Version = 2011,
            MapQualityToStateFlags = true,
            PublishFlagsAsSeparateMeasurements = true,
            TagMatchPattern = @"(?<TagName>.+?)((?<SignalType>:(ALOG|DIGI))\d+)?",
            QualityTagSuffix = "!FLAGS",
            PollingInterval = 2.0D,
            ValidTimeRange = 4.0D,
            OutputDirectory = "dnp3config/",
            TemplateDirectory = "template/",
            TagMapDirectory = "tagmaps/",
            OpenPDCConsolePath = @"C:\Program Files\openPDC\openPDCConsole.exe",
            InitializeAdapters = true,
            CommentChar = '#'
        };
    }

    /// <summary>
    /// Does nothing unless the database is SQL Server. Each index is guarded by IF NOT EXISTS on
    /// its name, so repeated runs do not recreate it.
    /// </summary>
    private static void CreateIndexes(AdoDataConnection connection)
    {
        if (connection.DatabaseType != DatabaseType.SQLServer)
            return;

        Console.WriteLine("Creating database index on Measurement.PointTag...");

        connection.ExecuteNonQuery(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_PointTag' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                CREATE INDEX IX_Measurement_PointTag ON Measurement (PointTag)
            END");

        Console.WriteLine("Creating database index on Measurement.AlternateTag...");
                
        // Indexes a persisted computed column that holds the first 900 characters of AlternateTag
        // as varchar(900), so the key stays within SQL Server's 900-byte index key limit. The
        // column is added in the same guarded block as the index.
        connection.ExecuteNonQuery(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_AlternateTag' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                ALTER TABLE Measurement
                ADD AlternateTagIndexed AS CAST(LEFT(AlternateTag, 900) AS varchar(900)) PERSISTED;
                
                CREATE INDEX IX_Measurement_AlternateTag ON Measurement (AlternateTagIndexed);
            END");

        Console.WriteLine("Creating database index on Measurement.SignalReference...");

        connection.ExecuteNonQuery(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_SignalReference' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                CREATE INDEX IX_Measurement_SignalReference ON Measurement (SignalReference)
            END");
        
        Console.WriteLine("Creating database index on Measurement.DeviceID, Measurement.SignalTypeID...");
        
        // One composite index serves lookups by DeviceID alone or by DeviceID together with
        // SignalTypeID.
        connection.ExecuteNonQuery(@"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Measurement_DeviceID_SignalTypeID' AND object_id = OBJECT_ID('Measurement'))
            BEGIN
                CREATE INDEX IX_Measurement_DeviceID_SignalTypeID ON Measurement (DeviceID, SignalTypeID)
            END");
    }
}
