/*
 * Holds every loader option with its default value, and supplies GetCleanIdentifier to normalize
 * names for use in database records.
 */
using System.Text.RegularExpressions;

namespace DNP3ConfigLoader;

public class Settings
{
    public string CIMExportFilePath { get; set; } = string.Empty;
    public string DeviceCSVFilePath { get; set; } = "Devices.csv";
    public int DefaultDNP3Port { get; set; } = 20006;
    public string ConnectionString { get; set; } = "Data Source=.\\SQLEXPRESS; Initial Catalog=openPDC; Integrated Security=SSPI";
    public string TargetSource { get; set; } = "PPA";
    public string CompanyAcronym { get; set; } = "DOM";
    public int IEEEC37_118Version { get; set; } = 2011;
    public bool MapQualityToStateFlags { get; set; } = true;
    public bool PublishFlagsAsSeparateMeasurements { get; set; } = true;
    /// <summary>
    /// Named groups TagName and SignalType split a tag name from an optional ":ALOG" or ":DIGI"
    /// suffix followed by digits.
    /// </summary>
    public string TagMatchPattern { get; set; } = @"(?<TagName>.+?)((?<SignalType>:(ALOG|DIGI))\d+)?";
    public string QualityTagSuffix { get; set; } = "!FLAGS";
    public double PollingInterval { get; set; } = 2.0D;
    public double ValidTimeRange { get; set; } = 4.0D;
    public string OutputDirectory { get; set; } = "dnp3config/";
    public string TemplateDirectory { get; set; } = "template/";
    public string TagMapDirectory { get; set; } = "tagmaps/";
    public string OpenPDCConsolePath { get; set; } = @"C:\Program Files\openPDC\openPDCConsole.exe";
    public bool InitializeAdapters { get; set; } = true;
    public char CommentChar { get; set; } = '#';
    public int DefaultAccessID { get; set; } = 1;
    public int DefaultFramesPerSecond { get; set; } = 30;
    public int DefaultMeasurementReportingInterval { get; set; } = 100000;
    public bool DefaultDisableTimeSync { get; set; }
    public int DefaultMaxRetries { get; set; } = -1;
    public int DefaultReconnectInterval { get; set; } = 10000;
    public string DefaultTimeSyncMode { get; set; } = "Local";
    public bool DefaultCacheMeasurements { get; set; } = true;
    public bool DefaultEnableTimeReasonabilityCheck { get; set; } = true;
    public int CommandDelayMilliseconds { get; set; } = 2000;
    public int ProcessTimeoutMilliseconds { get; set; } = 30000;
    
    /// <summary>
    /// Replaces spaces with underscores, upper-cases the result, then strips every character
    /// outside A-Z, 0-9 and -!_.@#$. For example, "ny power &amp; co." becomes "NY_POWER_&amp;_CO."
    /// and then "NY_POWER__CO.". Non-ASCII letters are removed even after upper-casing, and a null
    /// value throws.
    /// </summary>
    public static string GetCleanIdentifier(string value) => 
        Regex.Replace(value.Replace(" ", "_").ToUpperInvariant(), @"[^A-Z0-9\-!_\.@#\$]+", "");
}
