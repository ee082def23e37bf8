using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Text;
using Gemstone.Data;
using Gemstone.Data.Model;
using DNP3ConfigLoader.TableOperations;

namespace DNP3ConfigLoader;

/// <summary>
/// For each device row this writes a connection file and a mapping file and creates historian
/// records. It collects device acronyms and adapter names in ProcessedAcronyms.
/// </summary>
public static class DeviceCSVProcessor
{
    // Flag source and destination strings
    private const string FlagsSource = "DNP3 Flags Source";
    /// <summary>
    /// The DNP3!STATE-FLAGS-TRANSFERER filters select measurements with Description LIKE on these
    /// two texts.
    /// </summary>
    private const string FlagsDestination = "DNP3 Flags Destination";

    // Invert s-bit string
    private const string SBitInverted = "S-bit inverted";

    // Invert x-bit string
    private const string XBitInverted = "X-bit inverted";

    // Map type to signal type
    private static readonly Dictionary<string, string> s_mapTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["binary"]           = "DIGI",
        ["doubleBitBinary"]  = "DIGI",
        ["analog"]           = "ALOG",
        ["counter"]          = "ALOG",
        ["frozenCounter"]    = "ALOG",
        ["controlStatus"]    = "DIGI",
        ["setpointStatus"]   = "DIGI"
    };

    // Default digital label string for v1 version 
    private const string DefaultDigitalLabel = 
        "DIGITAL0        " +
        "DIGITAL1        " +
        "DIGITAL2        " +
        "DIGITAL3        " +
        "DIGITAL4        " +
        "DIGITAL5        " +
        "DIGITAL6        " +
        "DIGITAL7        " +
        "DIGITAL8        " +
        "DIGITAL9        " +
        "DIGITAL10       " +
        "DIGITAL11       " +
        "DIGITAL12       " +
        "DIGITAL13       " +
        "DIGITAL14       " +
        "DIGITAL15       ";

    /// <summary>
    /// Process a DNP3 device CSV.
    /// </summary>
    /// <param name="processParams">Main processing parameters</param>
    public static void ProcessDeviceCSV(ProcessParameters processParams)
    {
        // Read the device CSV as a list of device rows
        List<CIMDevice> devices = ReadDeviceCSV(processParams.Settings.DeviceCSVFilePath, processParams.Settings.CommentChar);
        // This includes rows that are later skipped, and it serves as the progress denominator.
        int deviceCount = devices.Count;

        Console.WriteLine($"\nProcessing device CSV file \"{processParams.Settings.DeviceCSVFilePath}\" with {deviceCount:N0} rows...");

        int processedDevices = 0;
        double totalProcessTime = 0;  // Elapsed processing time in seconds
        int totalMapRows = 0;

        // Process each device in the device list
        foreach (CIMDevice deviceInfo in devices)
        {
            // Time spent on skipped devices is never added, so the rate reflects processed devices
            // only.
            Stopwatch processTimer = Stopwatch.StartNew();

            (string? device, int numOfRows) = ProcessDeviceCSVRow(processParams, deviceInfo);

            // ProcessDeviceCSVRow returns null if device was skipped.
            // Only output stats if device was successfully processed
            if (device is not null)
            {
                // Output dynamic status after each completed device.
                processTimer.Stop();
                totalProcessTime += processTimer.Elapsed.TotalSeconds;
                totalMapRows += numOfRows;

                processedDevices++;

                // Compute the dynamic estimated processing time.
                string estimatedTimeString;
                // There is no rate until some map rows are done, and this also avoids dividing by
                // zero.
                if (totalMapRows > 0)
                {
                    // The estimate works per tag map row, not per device. It multiplies seconds
                    // per row so far by the rows still expected, which is the average rows per
                    // processed device times the devices left. E.g. 120 s over 2,000 rows from 4
                    // of 10 devices gives 0.06 s x 500 x 6 = 180 s, shown as "3m 0s".
                    double timePerRow = totalProcessTime / totalMapRows;
                    double rowsPerDevice = (double)totalMapRows / processedDevices;
                    double estimatedRowsLeft = (deviceCount - processedDevices) * rowsPerDevice;
                    double estimatedProcessTime = timePerRow * estimatedRowsLeft;

                    if (estimatedProcessTime >= 3600)
                    {
                        // E.g. 3,725 s gives "1h 2m"; seconds are dropped once the estimate passes
                        // an hour.
                        int hours = (int)(estimatedProcessTime / 3600);
                        int minutes = (int)((estimatedProcessTime % 3600) / 60);
                        estimatedTimeString = $"{hours}h {minutes}m";
                    }
                    else if (estimatedProcessTime >= 60)
                    {
                        // E.g. 125 s gives "2m 5s".
                        int minutes = (int)(estimatedProcessTime / 60);
                        int seconds = (int)(estimatedProcessTime % 60);
                        estimatedTimeString = $"{minutes}m {seconds}s";
                    }
                    else
                    {
                        estimatedTimeString = $"{(int)estimatedProcessTime}s";
                    }
                }
                else
                {
                    estimatedTimeString = "calculating...";
                }

                Console.WriteLine($"\nProcessing complete for {device}\n");
                // Skipped devices never count, so the percentage stays below 100 if any were
                // skipped.
                Console.WriteLine($"{processedDevices:N0} out of {deviceCount:N0} CSV device rows processed, {processedDevices / (double)deviceCount * 100.0D:F2}% complete...");
                Console.WriteLine($"{totalMapRows:N0} total tag map rows processed");
                // No estimate is printed after the last device.
                if (deviceCount - processedDevices > 0)
                    Console.WriteLine($"Estimated time remaining: {estimatedTimeString}");

                Console.WriteLine();
                Console.WriteLine(new string('-', 80));

                // Track the processed device acronym
                processParams.ProcessedAcronyms.Add(device);
            }
        }
    }

    /// <summary>
    /// Read the DNP3 CIM device CSV file. Returns a list of device rows.
    /// </summary>
    /// <param name="csvPath">Path of the CSV file</param>
    /// <param name="commentChar">Char that start comment lines</param>
    /// <returns>List of CIMDevice rows</returns>
    private static List<CIMDevice> ReadDeviceCSV(string csvPath, char commentChar)
    {
        List<CIMDevice> devices = [];

        using StreamReader reader = new(csvPath);

        // Read header row
        string? headerLine = reader.ReadLine();
        // An empty file yields no devices.
        if (headerLine is null)
            return devices;

        string[] headers = headerLine.Split(',');

        // Process each row in the file
        string? line;
        // Lines starting with commentChar or ';' are skipped.
        while ((line = reader.ReadLine()) is not null)
        {
            // Skip commented rows
            if (line.StartsWith(commentChar) || line.StartsWith(';'))
                continue;

            string[] fields = line.Split(',');

            // Create a lookup dictionary of the column data
            Dictionary<string, string> columns = [];
            // Short rows leave their trailing columns absent and extra fields are dropped. A
            // repeated header name keeps the later value.
            for (int i = 0; i < headers.Length && i < fields.Length; i++)
                columns[headers[i].Trim()] = fields[i].Trim();

            // Rows without a Name are dropped, and Substation defaults to the name.
            if (!columns.TryGetValue("Name", out string? name) || string.IsNullOrWhiteSpace(name))
                continue;

            // Save device info
            devices.Add(new CIMDevice
            {
                Name = name,
                Substation = columns.GetValueOrDefault("Substation", name) ?? name,
                Connection = columns.GetValueOrDefault("Connection", "") ?? "",
                TagMapFileName = columns.GetValueOrDefault("TagMapFileName", "") ?? ""
            });
        }

        return devices;
    }

    /// <summary>
    /// Process a row from the device CSV file.
    /// </summary>
    /// <param name="processParams">Main processing parameters</param>
    /// <param name="deviceInfo">Device CIM info</param>
    /// <returns>String of the DNP3 device acronym if processed successfully; otherwise null, and the number of tag map rows processed.</returns>
    static (string? device, int numOfRows) ProcessDeviceCSVRow(ProcessParameters processParams, CIMDevice deviceInfo)
    {
        // Names starting with '#' or ';' are skipped. This catches rows the reader kept, e.g. with
        // whitespace before the marker, since Name is trimmed.
        string name = deviceInfo.Name;

        // Make sure device is not commented out
        if (name.StartsWith('#') || name.StartsWith(';'))
        {
            // name[1..] drops only the single marker character.
            Console.WriteLine($">> Skipping device: {name[1..]} -- row commented out in CSV file");
            return (null, 0);
        }

        // Generate DNP3 device acronym
        string device = string.Format(ProcessParameters.DeviceAcronymTemplate, Settings.GetCleanIdentifier(name));

        Console.WriteLine();
        Console.WriteLine($">> Processing device: {name}");

        // OutputDirectory is prefixed directly, so it must end with a separator. Only the database
        // connection string turns '/' into '\\'; the files are written with the path as built.
        string commsFilePath = $"{processParams.OutputDirectory}{device}-config.xml";
        string mapFilePath = $"{processParams.OutputDirectory}{device}-mapping.xml";

        // Generate connection parameter string to save in the historian database
        string connectionParameters =
            $"CommsFilePath={commsFilePath.Replace('/', '\\')}; " +
            $"MappingFilePath={mapFilePath.Replace('/', '\\')}; " +
            $"MapQualityToStateFlags={processParams.Settings.MapQualityToStateFlags.ToString().ToLowerInvariant()}; " +
            $"PublishFlagsAsSeparateMeasurements={processParams.Settings.PublishFlagsAsSeparateMeasurements.ToString().ToLowerInvariant()}; " +
            $"TagMatchPattern={processParams.Settings.TagMatchPattern}; " +
            $"QualityTagSuffix={processParams.Settings.QualityTagSuffix}; " +
            $"PollingInterval={processParams.Settings.PollingInterval}";

        // Get historian parameters from device CSV for database lookup
        string substationName = string.IsNullOrWhiteSpace(deviceInfo.Substation) ? name : deviceInfo.Substation;

        // Look up or create device record in the historian database
        Device? deviceRecord = DeviceOperations.GetDeviceRecord(processParams.Connection, processParams.NodeID, processParams.HistorianID, processParams.ProtocolID, device, substationName, connectionParameters);

        // A null record skips the device. No files are written and it is not counted as processed.
        if (deviceRecord is null)
            return (null, 0);

        /*************************************************************************/
        /* Parse device's IP address and port from Connection column             */
        /*************************************************************************/

        string connection = deviceInfo.Connection;
        string[] connParts = connection.Split(':');
        string hostIP = connParts[0].Length > 0 ? connParts[0] : "127.0.0.1";
        string port = connParts.Length > 1 ? connParts[1] : processParams.Settings.DefaultDNP3Port.ToString();

        /*************************************************************************/
        /* Fill in device configuration file template with device parameters     */
        /*************************************************************************/

        string deviceXML = processParams.DeviceTemplate
            .Replace("{HostIP}", hostIP)
            .Replace("{Port}", port);

        // Written before the tag map is read, so this file exists even if later steps throw.
        File.WriteAllText(commsFilePath, deviceXML);

        /*************************************************************************/
        /* Parse device tag map CSV file                                         */
        /*************************************************************************/

        // Get tag map path from CSV row
        string tagMapPath = deviceInfo.TagMapFileName;

        // Create map sections to place index mappings in
        Dictionary<string, List<IndexMapping>> mapSections = new(StringComparer.OrdinalIgnoreCase);

        // Initialize each map type as a new empty list
        foreach (string mapType in s_mapTypes.Keys)
            mapSections[mapType] = [];

        List<TagMapRow> tagMapRows = ReadTagMapCSV(tagMapPath, processParams.Settings.CommentChar);
        int totalRows = tagMapRows.Count;

        Console.WriteLine($"      Processing tag map \"{Path.GetFileName(tagMapPath)}\" with {totalRows:N0} rows...");

        // Initialize signal index cache to keep track of signal indexes by type, i.e., DIGI and ALOG. Index mappings
        // are collected per map type and written out by section when forming the combined mapping file.
        Dictionary<string, int> indexes = new()
        {
            ["digitalIndex"] = 0,
            ["analogIndex"] = 0
        };

        int processedRows = 0;
        DateTime lastStatusUpdateTime = DateTime.Now;

        foreach (TagMapRow tagMapRow in tagMapRows)
        {
            // Create or update measurement records and index mappings for the tag map row
            List<string> lookupKeys = ProcessTagMapCSVRow(processParams, tagMapRow, deviceRecord, indexes, mapSections);

            // Adapter names created for the row join the device acronyms in ProcessedAcronyms.
            processParams.ProcessedAcronyms.UnionWith(lookupKeys);

            processedRows++;

            // Progress prints at most once every 2 seconds. Inside the loop totalRows is at least
            // 1, so the division is safe.
            if ((DateTime.Now - lastStatusUpdateTime).TotalSeconds >= 2)
            {
                Console.WriteLine($"         >> Processed {processedRows:N0} tag map rows so far, {(double)processedRows / totalRows * 100.0D:F2}% complete...");
                lastStatusUpdateTime = DateTime.Now;
            }
        }

        Console.WriteLine($"      Done! Processed {processedRows:N0} tag map rows for \"{Path.GetFileName(tagMapPath)}\"");

        /*************************************************************************/
        /* Remove unreferenced measurements based on the final index count       */
        /*************************************************************************/

        Console.WriteLine("\n      Checking for unreferenced DIGI measurements...");
        // This only holds after every row is done. The counts passed are the final highest DIGI
        // and ALOG indexes, and the ALOG count includes flags measurements.
        MeasurementOperations.RemoveUnreferencedMeasurements(processParams.Connection, indexes["digitalIndex"], deviceRecord.ID, processParams.SignalTypeIDs["DIGI"], "DIGI");

        Console.WriteLine("\n      Checking for unreferenced ALOG measurements...");
        MeasurementOperations.RemoveUnreferencedMeasurements(processParams.Connection, indexes["analogIndex"], deviceRecord.ID, processParams.SignalTypeIDs["ALOG"], "ALOG");

        /*************************************************************************/
        /* Form final mapping XML file using ordered map sections                */
        /*************************************************************************/

        StringBuilder mapSectionsContent = new();

        // Process each section in the mapping
        foreach ((string mapType, List<IndexMapping> mappings) in mapSections)
        {
            // Map types with no mappings produce no section at all.
            if (mappings.Count > 0)
            {
                mapSectionsContent.AppendLine($"  <{mapType}Map>");

                foreach (IndexMapping mapping in mappings)
                {
                    string rowXML = processParams.IndexMapTemplate
                        .Replace("{ID}", mapping.ID.ToString())
                        .Replace("{Source}", mapping.Source)
                        .Replace("{Index}", mapping.Index.ToString());

                    mapSectionsContent.AppendLine(rowXML);
                }

                mapSectionsContent.AppendLine($"  </{mapType}Map>");
            }
        }

        string finalContent = processParams.MappingTemplate.Replace("{MapSections}", mapSectionsContent.ToString());
        File.WriteAllText(mapFilePath, finalContent);
        
        // This counts every row read, including rows skipped inside ProcessTagMapCSVRow.
        return (device, processedRows);
    }

    /// <summary>
    /// Read the DNP3 tag map CSV and return its rows.
    /// </summary>
    /// <param name="tagMapPath">Path of the tag map CSV file</param>
    /// <param name="commentChar">Char that starts comment lines</param>
    /// <returns>List of tag map rows</returns>
    private static List<TagMapRow> ReadTagMapCSV(string tagMapPath, char commentChar)
    {
        List<TagMapRow> rows = [];

        // A missing tag map yields no rows. The device still gets its files, and the removal
        // checks run with zero counts.
        if (!File.Exists(tagMapPath))
            return rows;

        using StreamReader reader = new StreamReader(tagMapPath);

        // Read header row
        string? headerLine = reader.ReadLine();
        if (headerLine is null)
            return rows;

        string[] headers = headerLine.Split(',');

        // Process each row in the file
        string? line;
        // Only commentChar marks comment lines here. Unlike in the device file, ';' does not.
        while ((line = reader.ReadLine()) is not null)
        {
            // Skip commented rows
            if (line.StartsWith(commentChar))
                continue;

            string[] fields = line.Split(',');

            // Create a lookup dictionary of the column data
            Dictionary<string, string> columns = [];
            // Rows without an integer DNPIndex or a non-blank TagName are dropped silently below.
            for (int i = 0; i < headers.Length && i < fields.Length; i++)
                columns[headers[i].Trim()] = fields[i].Trim();

            // Save tag map row
            if (columns.TryGetValue("DNPIndex", out string? dnpIndex) && int.TryParse(dnpIndex, out int dnpIndexInt) && columns.TryGetValue("TagName", out string? tagName) && !string.IsNullOrWhiteSpace(tagName))
            {
                // Parse Scale as double, default to 1.0
                double scale = 1.0;
                // If Scale is present but unparseable, TryParse leaves scale at 0, so the default is
                // set again.
                if (columns.TryGetValue("Scale", out string? scaleStr) && !string.IsNullOrWhiteSpace(scaleStr) && !double.TryParse(scaleStr, out scale))
                    scale = 1.0;

                // The MapType default applies only when the column is absent. An empty cell stays
                // empty and is later rejected as invalid. The flag columns count as true only for
                // "TRUE" in any case, so "1" or "yes" are false.
                rows.Add(new TagMapRow
                {
                    MapType       = columns.GetValueOrDefault("MapType", "binary") ?? "binary",
                    DNPIndex      = dnpIndexInt,
                    TagName       = tagName,
                    AlternateTag  = columns.GetValueOrDefault("AlternateTag", "") ?? "",
                    Scale         = scale,
                    Negate        = string.Equals(columns.GetValueOrDefault("Negate", "FALSE"), "TRUE", StringComparison.OrdinalIgnoreCase),
                    Concatenate   = string.Equals(columns.GetValueOrDefault("Concatenate", "FALSE"), "TRUE", StringComparison.OrdinalIgnoreCase),
                    InvertSBit    = string.Equals(columns.GetValueOrDefault("InvertSBit", "FALSE"), "TRUE", StringComparison.OrdinalIgnoreCase),
                    InvertXBit    = string.Equals(columns.GetValueOrDefault("InvertXBit", "FALSE"), "TRUE", StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// Process a row from the tag map CSV file.
    /// </summary>
    /// <param name="processParams">Main processing parameters</param>
    /// <param name="tagMapRow">Current tag map row</param>
    /// <param name="deviceRecord">Device associated with this particular tag map file</param>
    /// <param name="indexes">Signal index cache used to track signal indexes</param>
    /// <param name="mapSections">Dictionary of map lists by mapping name</param>
    /// <returns>List of lookup keys.</returns>
    static List<string> ProcessTagMapCSVRow(ProcessParameters processParams, TagMapRow tagMapRow, Device deviceRecord, Dictionary<string, int> indexes, Dictionary<string, List<IndexMapping>> mapSections)
    {
        List<string> lookupKeys = [];

        // Parse necessary entries from tag map row
        string mapType = tagMapRow.MapType;

        // Unknown types are dropped before any signal index is used up.
        if (!s_mapTypes.TryGetValue(mapType, out string? signalReference))
        {
            Console.WriteLine("     ERROR: invalid map type name \"" + mapType + "\" for device - mapping row skipped");
            return lookupKeys;
        }

        int signalIndex;
        string signalSuffix;

        // Increment the signal index cache for the signal type
        if (signalReference == "DIGI")
        {
            // The index is used up before the later skips (concatenation on another type, or no
            // measurement record), so those rows leave a gap in the numbering. Rows rejected for
            // their map type use up no index.
            indexes["digitalIndex"]++;
            signalIndex = indexes["digitalIndex"];
            signalSuffix = "DV";
        }
        else
        {
            indexes["analogIndex"]++;
            signalIndex = indexes["analogIndex"];
            signalSuffix = "AV";
        }

        int dnpIndex = tagMapRow.DNPIndex;
        string pointTag = Settings.GetCleanIdentifier(tagMapRow.TagName);
        string signalAcronym = $"{deviceRecord.Acronym}-{signalSuffix}{signalIndex}";
        string description = $"{deviceRecord.Name} {mapType} {pointTag}, DNP3 index: {dnpIndex} [{signalReference}{signalIndex:D4}]";
        string pointAlternateTag = tagMapRow.AlternateTag;

        bool negateValue = tagMapRow.Negate;
        bool concatenateValue = tagMapRow.Concatenate;
        bool invertSBit = tagMapRow.InvertSBit;
        bool invertXBit = tagMapRow.InvertXBit;

        // For protocol versions before 2011, the alternate tag is truncated or padded to 16 characters
        if (signalReference == "ALOG")
        {
            // For analog types, truncate or pad alternate tag to 16 characters if protocol is version 1
            if (processParams.Settings.IEEEC37_118Version < 2011)
                pointAlternateTag = pointAlternateTag.Length > 16 ? pointAlternateTag[..16] : pointAlternateTag.PadRight(16);
        }
        else
        {
            // For digital and other status types, pad with DIGITAL label if protocol is version 1
            if (processParams.Settings.IEEEC37_118Version < 2011)
            {
                // E.g. "BKR" becomes "BKR" plus 13 spaces, and a 20-character tag keeps its first
                // 16.
                string tag = pointAlternateTag.Length > 16 ? pointAlternateTag[..16] : pointAlternateTag.PadRight(16);
                // The label is 16 slots of 16 characters, 256 in all. The tag takes the first slot
                // and DIGITAL1 to DIGITAL15 follow, so the result is always 256 characters.
                pointAlternateTag = tag + DefaultDigitalLabel[16..];
            }
        }

        // Apply scale, negating when requested
        double scale = tagMapRow.Scale;

        // Negation happens before any record is made, so the intermediate measurements get the
        // negated scale too, e.g. 2.5 becomes -2.5.
        if (negateValue)
            scale = -scale;

        Measurement? intermediateMeasurement1 = null;
        Measurement? intermediateMeasurement2 = null;

        if (concatenateValue)
        {
            // This is checked before any record is written, so a rejected row creates nothing but
            // has still used a signal index.
            if (!string.Equals(mapType, "doubleBitBinary", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("     ERROR: concatenation only supported for \"doubleBitBinary\" type - mapping row for \"" + pointTag + "\" skipped");
                return lookupKeys;
            }

            // Only the low intermediate carries the flags source text, so it alone feeds the state
            // flags transferer.
            intermediateMeasurement1 = MeasurementOperations.GetMeasurementRecord(processParams.Connection, deviceRecord.ID, deviceRecord.HistorianID, processParams.SignalTypeIDs["CALC"], pointTag + "!LOW", pointAlternateTag + "!LOW", deviceRecord.Acronym + "." + pointTag + "-CV1", scale, $"{deviceRecord.Name} first intermediate {mapType} (low value) of concatenated measurement for {pointTag}, DNP3 index: {dnpIndex} ({FlagsSource})");

            intermediateMeasurement2 = MeasurementOperations.GetMeasurementRecord(processParams.Connection, deviceRecord.ID, deviceRecord.HistorianID, processParams.SignalTypeIDs["CALC"], pointTag + "!HIGH", pointAlternateTag + "!HIGH", deviceRecord.Acronym + "." + pointTag + "-CV2", scale, $"{deviceRecord.Name} second intermediate {mapType} (high value) of concatenated measurement for {pointTag}, DNP3 index: {dnpIndex + 1}");

            description = $"{deviceRecord.Name} concatenated {pointTag}, DNP3 indexes: {dnpIndex} and {dnpIndex + 1} [{signalReference}{signalIndex:D4}] ({FlagsDestination})";
        }

        if (invertSBit)
        {
            if (string.Equals(mapType, "doubleBitBinary", StringComparison.OrdinalIgnoreCase))
            {
                // This description suffix is what puts the measurement into the shared
                // DNP3!S-BIT-INVERTER filter, which selects by Description LIKE '%S-bit
                // inverted%'.
                description += $" ({SBitInverted})";
            }
            else
            {
                // Unlike a concatenation error, an unsupported inversion only warns, and the row
                // is still mapped without inversion.
                Console.WriteLine("     WARNING: S-bit inversion only supported for \"doubleBitBinary\" type - S-bit inversion for \"" + pointTag + "\" skipped");
                invertSBit = false;
            }
        }

        if (invertXBit)
        {
            if (string.Equals(mapType, "doubleBitBinary", StringComparison.OrdinalIgnoreCase))
            {
                // The suffix puts the measurement into the DNP3!X-BIT-INVERTER filter, which
                // selects by Description LIKE '%X-bit inverted%'.
                description += $" ({XBitInverted})";
            }
            else
            {
                Console.WriteLine("     WARNING: X-bit inversion only supported for \"doubleBitBinary\" type - X-bit inversion for \"" + pointTag + "\" skipped");
                invertXBit = false;
            }
        }

        // Create measurement record
        Measurement? finalMeasurement = MeasurementOperations.GetMeasurementRecord(processParams.Connection, deviceRecord.ID, deviceRecord.HistorianID, processParams.SignalTypeIDs[signalReference], pointTag, pointAlternateTag, signalAcronym, scale, description);

        if (finalMeasurement is null)
            return lookupKeys;

        if (invertSBit)
        {
            // Create custom filter adapter record for s-bit inverter
            const string normalOutputs = "value[]=FILTER ActiveMeasurements WHERE Description LIKE '%" + SBitInverted + "%'";
            // XOR 1 flips bit 0 of the state, e.g. 2 becomes 3. One adapter with this fixed name
            // serves every device.
            const string customFilterConnectionString =
                "VariableList={" + normalOutputs + "}; " +
                "ExpressionText={(CAST(value[INDEX], int) XOR 1)}; " +
                "FilterOperation=ValueAugmentation; " +
                "UsePrecisionTimer=false";
            const string adapterName = "DNP3!S-BIT-INVERTER";
            CustomFilterAdapterOperations.GetCustomFilterAdapterRecord(processParams.Connection, processParams.NodeID, adapterName, "DynamicCalculator.dll", "DynamicCalculator.DynamicFilter", customFilterConnectionString, 0, true);
            lookupKeys.Add(adapterName);
        }

        if (invertXBit)
        {
            // Create custom filter adapter record for x-bit inverter
            const string normalOutputs = "value[]=FILTER ActiveMeasurements WHERE Description LIKE '%" + XBitInverted + "%'";
            // XOR 2 flips bit 1 of the state, e.g. 1 becomes 3.
            const string customFilterConnectionString =
                "VariableList={" + normalOutputs + "}; " +
                "ExpressionText={(CAST(value[INDEX], int) XOR 2)}; " +
                "FilterOperation=ValueAugmentation; " +
                "UsePrecisionTimer=false";
            const string adapterName = "DNP3!X-BIT-INVERTER";
            CustomFilterAdapterOperations.GetCustomFilterAdapterRecord(processParams.Connection, processParams.NodeID, adapterName, "DynamicCalculator.dll", "DynamicCalculator.DynamicFilter", customFilterConnectionString, 0, true);
            lookupKeys.Add(adapterName);
        }

        if (concatenateValue)
        {
            // By this point the final measurement and any inverter adapters are already written.
            // Only the index mappings and the calculation adapter are skipped.
            if (intermediateMeasurement1 == null || intermediateMeasurement2 == null)
            {
                Console.WriteLine("     ERROR: concatenation specified for \"" + pointTag + "\" but intermediate measurements not found - mapping row skipped");
                return lookupKeys;
            }

            // Create custom filter adapter record for the state flags transferer
            const string normalOutputs = "SourceMeasurements=FILTER ActiveMeasurements WHERE Description LIKE '%" + FlagsSource + "%' ORDER BY AlternateTag; " +
                                        "DestinationMeasurements=FILTER ActiveMeasurements WHERE Description LIKE '%" + FlagsDestination + "%' ORDER BY AlternateTag; " +
                                        "Flags=0xFFFFFFFF";
            const string adapterName = "DNP3!STATE-FLAGS-TRANSFERER";
            CustomFilterAdapterOperations.GetCustomFilterAdapterRecord(processParams.Connection, processParams.NodeID, adapterName, "DataQualityMonitoring.dll", "DataQualityMonitoring.StateFlagsTransferAdapter", normalOutputs, 0, true);
            lookupKeys.Add(adapterName);

            // Record index mappings for both intermediate measurements, low value first
            if (s_mapTypes.ContainsKey(mapType))
            {
                // The low and high values map to consecutive DNP3 indexes in the same section,
                // e.g. index 10 gives 10 and 11.
                mapSections[mapType].Add(new IndexMapping
                {
                    ID = intermediateMeasurement1.PointID,
                    Source = processParams.Settings.TargetSource,
                    Index = dnpIndex
                });

                mapSections[mapType].Add(new IndexMapping
                {
                    ID = intermediateMeasurement2.PointID,
                    Source = processParams.Settings.TargetSource,
                    Index = dnpIndex + 1
                });
            }

            // Append default custom action adapter record for final concatenation action
            string outputMeasurements = $"OutputMeasurements={finalMeasurement.SignalID}; ";
            string valueLists = $"first={intermediateMeasurement1.SignalID}; " + $"second={intermediateMeasurement2.SignalID}";
            string variableList = $"VariableList={{{valueLists}}}; " + outputMeasurements;
            // Packs two 2-bit states into one value, with the low state in bits 0-1 and the high
            // state in bits 2-3. E.g. first=2, second=1 gives 2 OR (1 << 2) = 6.
            string extraParameters =
                "ExpressionText={(CAST(first, int) AND 3) OR ((CAST(second, int) AND 3) << 2)}; " +
                $"CalculationInterval={processParams.Settings.PollingInterval}; " +
                $"LagTime={processParams.Settings.ValidTimeRange}; " +
                $"LeadTime={processParams.Settings.ValidTimeRange}; " +
                "FramesPerSecond=1; UsePrecisionTimer=false; UseLatestValues=true; TimestampSource=LocalClock; UseLocalClockAsRealTime=true; IgnoreBadTimestamps=true; RoundToNearestTimestamp=true; PerformTimestampReasonabilityCheck=false; OutlierOperation=PublishWithBadState";
            string customActionConnectionString = variableList + extraParameters;
            // The name is per device and tag, so each concatenated point gets its own calculation
            // adapter.
            string actionAdapterName = deviceRecord.Acronym + "." + pointTag + "!CONCAT-CALC";
            CustomActionAdapterOperations.GetCustomActionAdapterRecord(processParams.Connection, processParams.NodeID, actionAdapterName, "DynamicCalculator.dll", "DynamicCalculator.DynamicCalculator", customActionConnectionString, 0, true);
            lookupKeys.Add(actionAdapterName);
        }
        else
        {
            if (s_mapTypes.ContainsKey(mapType))
            {
                // Record the DNP3 index mapping for the measurement
                mapSections[mapType].Add(new IndexMapping
                {
                    ID = finalMeasurement.PointID,
                    Source = processParams.Settings.TargetSource,
                    Index = dnpIndex
                });
            }
        }

        // Optionally add a separate measurement for quality flags
        if (!processParams.Settings.PublishFlagsAsSeparateMeasurements)
            return lookupKeys;

        // Create additional measurement for quality flags
        signalReference = "ALOG";
        // The flags measurement always takes an analog index, even for digital points. E.g. 3
        // binary points with flags enabled end as DV1-DV3 plus AV1-AV3.
        signalIndex = ++indexes["analogIndex"];
        signalSuffix = "AV";

        // For concatenated points the flags tag follows the low intermediate. E.g. "BKR1" with
        // suffix "-QF" gives "BKR1!LOW-QF".
        string flagPointTag = pointTag + (concatenateValue ? "!LOW" : "") + processParams.Settings.QualityTagSuffix;
        signalAcronym = $"{deviceRecord.Acronym}-{signalSuffix}{signalIndex}";
        description = $"{deviceRecord.Name} {(concatenateValue ? "concatenated" : mapType)} {pointTag} Quality Flags [{signalReference}{signalIndex:D4}]";
        // This starts from the raw CSV alternate tag, not the padded one built above.
        string flagAlternateTag = tagMapRow.AlternateTag;

        // Add appropriate alternate tag suffix based on specified protocol version
        if (processParams.Settings.IEEEC37_118Version == 2011)
        {
            flagAlternateTag += processParams.Settings.QualityTagSuffix;
        }
        else
        {
            string suffix = processParams.Settings.QualityTagSuffix;
            int maxToAppend = Math.Min(suffix.Length, 10);
            suffix = suffix[..maxToAppend];
            // The suffix keeps at most 10 characters and the tag fills the rest of 16. E.g. suffix
            // "_QUALITY" (8) leaves 8, so "BREAKER_STATUS_1" becomes "BREAKER__QUALITY".
            int tagBase = 16 - maxToAppend;
            flagAlternateTag = (flagAlternateTag.Length > tagBase ? flagAlternateTag[..tagBase] : flagAlternateTag.PadRight(tagBase)) + suffix;
        }

        // Scale is fixed at 1.0, so Scale and Negate never apply to the flags.
        MeasurementOperations.GetMeasurementRecord(processParams.Connection, deviceRecord.ID, deviceRecord.HistorianID, processParams.SignalTypeIDs[signalReference], flagPointTag, flagAlternateTag, signalAcronym, 1.0D, description);

        return lookupKeys;
    }
}

/// <summary>
/// Defines a single DNP3 index-to-measurement ID mapping entry.
/// </summary>
public class IndexMapping
{
    /// <summary>Local point measurement ID used for input mapping.</summary>
    public int ID { get; set; }

    /// <summary>Target protocol index/offset for the mapped point.</summary>
    public int Index { get; set; }

    /// <summary>Source adapter name for the mapped point.</summary>
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Defines a row of the device CSV file.
/// </summary>
public class CIMDevice
{
    public string Name { get; set; } = string.Empty;
    public string Substation { get; set; } = string.Empty;
    public string Connection { get; set; } = string.Empty;
    public string TagMapFileName { get; set; } = string.Empty;
    public List<Dictionary<string, string>> Rows { get; set; } = [];
}

/// <summary>
/// Defines a row of a tag map CSV file.
/// </summary>
public class TagMapRow
{
    public string MapType { get; set; } = string.Empty;
    public int DNPIndex { get; set; }
    public string TagName { get; set; } = string.Empty;
    public string AlternateTag { get; set; } = string.Empty;
    public double Scale { get; set; } = 1.0;
    public bool Negate { get; set; }
    public bool Concatenate { get; set; }
    public bool InvertSBit { get; set; }
    public bool InvertXBit { get; set; }
}

/// <summary>
/// Defines a runtime record.
/// </summary>
public class Runtime
{
    [PrimaryKey(true)]
    public int ID { get; set; }
    public int SourceID { get; set; }
    [StringLength(200)]
    public string SourceTable { get; set; } = string.Empty;
}
