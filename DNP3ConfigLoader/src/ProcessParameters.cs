using Gemstone;
using Gemstone.Data;
using Gemstone.Data.Model;
using System.Collections.Generic;
using System.IO;
using static DNP3ConfigLoader.Settings;

namespace DNP3ConfigLoader;

/// <summary>
/// Bundles the settings, the database IDs and the loaded templates that the CIM and CSV processors
/// share. Constructing it creates the output and tag map directories and reads three template
/// files, so a missing template throws here before any record is written.
/// </summary>
public class ProcessParameters
{
    public ProcessParameters(Settings settings, AdoDataConnection connection, Guid nodeID, int historianID, int protocolID, Dictionary<string, int> signalTypeIDs)
    {
        Connection = connection;
        Settings = settings;
        NodeID = nodeID;
        HistorianID = historianID;
        ProtocolID = protocolID;
        SignalTypeIDs = signalTypeIDs;
        
        // Cleaned once so every record built from it uses the same form, e.g. "dom" becomes "DOM".
        CompanyAcronym = GetCleanIdentifier(settings.CompanyAcronym);
        
        // Make sure the output directory exists
        if (!Directory.Exists(settings.OutputDirectory))                           
            Directory.CreateDirectory(settings.OutputDirectory);

        // Ensure the output directory ends with a path separator
        OutputDirectory = settings.OutputDirectory.EndsWith('/') || settings.OutputDirectory.EndsWith('\\')
            ? settings.OutputDirectory
            : settings.OutputDirectory + Path.DirectorySeparatorChar;

        // Make sure the tag map directory exists
        if (!Directory.Exists(settings.TagMapDirectory))                           
            Directory.CreateDirectory(settings.TagMapDirectory);
        
        // Ensure the tag map directory ends with a path separator
        TagMapDirectory = settings.TagMapDirectory.EndsWith('/') || settings.TagMapDirectory.EndsWith('\\')
            ? settings.TagMapDirectory
            : settings.TagMapDirectory + Path.DirectorySeparatorChar;

        // Ensure the template directory ends with a path separator
        string templateDirectory = settings.TemplateDirectory.EndsWith('/') || settings.TemplateDirectory.EndsWith('\\')
            ? settings.TemplateDirectory
            : settings.TemplateDirectory + Path.DirectorySeparatorChar;

        // Plain concatenation is safe because templateDirectory was given a trailing separator
        // above.
        DeviceTemplate = File.ReadAllText(templateDirectory + "Device.xml");                                                 // DNP3 template file for devices
        IndexMapTemplate = File.ReadAllText(templateDirectory + "IndexMap.xml");                                             // DNP3 template file for index maps
        MappingTemplate = File.ReadAllText(templateDirectory + "Mapping.xml");                                               // DNP3 template file for mappings
    }

    public AdoDataConnection Connection { get; }                                                    // Database connection object
    public Settings Settings { get; }                                                               // Loader settings
    public Guid NodeID { get; }                                                                     // The default node ID
    public int HistorianID { get; }                                                                 // PPA Historian database ID
    public int ProtocolID { get; }                                                                  // DNP3 protocol database ID
    public Dictionary<string, int> SignalTypeIDs { get; }                                           // Signal type IDs for different types of signals
    public string CompanyAcronym { get; }                                                           // Company acronym to use in all created database records
    public string OutputDirectory { get; }                                                          // Path to output directory for generated files from the CIM export processing
    public string TagMapDirectory { get; }                                                          // Path to output directory for tag map files used dynamically by the gateway
    public string DeviceTemplate { get; }                                                           // DNP3 template for the device
    public string IndexMapTemplate { get; }                                                         // DNP3 template for the index map
    public string MappingTemplate { get; }                                                          // DNP3 template for the mapping
    /// <summary>
    /// Formatted with a device acronym, e.g. "SUB1" gives "SUB1-DNP3".
    /// </summary>
    public const string DeviceAcronymTemplate = "{0}-DNP3";                                         // Format for DNP3 device acronyms
    /// <summary>
    /// A default HashSet compares strings ordinally and case-sensitively, so "sub1" and "SUB1"
    /// count as different acronyms.
    /// </summary>
    public HashSet<string> ProcessedAcronyms { get; } = [];                                         // List of acronyms that have been processed to check for duplicates
}
