/*
 * Builds DNP3 device definitions from a comma-separated CIM export. The first non-comment line
 * supplies the column headers; each later row becomes a header-keyed dictionary and is grouped
 * under its "RTU Name" in a device table. That table then drives two outputs in turn: one device
 * CSV listing every device, and a tag map file per device written from that device's grouped rows.
 */
namespace DNP3ConfigLoader;

public static class CIMExportProcessor
{
    /// <summary>
    /// Processes the CIM export file to populate the list of devices and create corresponding tag map files.
    /// </summary>
    /// <param name="processParams"> The current process parameters. </param>
    public static void ProcessCIMExportFile(ProcessParameters processParams)
    {
        Dictionary<string, CIMDevice> devices = new Dictionary<string, CIMDevice>();

        using (StreamReader reader = new StreamReader(processParams.Settings.CIMExportFilePath))
        {
            string? line;
            List<string> lines = new List<string>();

            while ((line = reader.ReadLine()) is not null)
            {
                // Comment lines are dropped before the header is chosen, so a header line that
                // begins with the comment character is skipped and the next line becomes the
                // header.
                if (!line.StartsWith(processParams.Settings.CommentChar))
                    lines.Add(line);
            }

            if (lines.Count == 0)
                return;

            string[] headers = lines[0].Split(',');

            for (int i = 1; i < lines.Count; i++)
            {
                string[] fields = lines[i].Split(',');
                Dictionary<string, string> row = new Dictionary<string, string>();

                // The loop stops at the shorter of the header and the row. Extra fields are
                // dropped. Missing trailing columns are simply absent from the row, so later
                // lookups fall back to their defaults. If a header name repeats, the later column
                // wins.
                for (int j = 0; j < headers.Length && j < fields.Length; j++)
                {
                    row[headers[j].Trim()] = fields[j].Trim();
                }

                if (row.TryGetValue("RTU Name", out string? rtuName) && !string.IsNullOrWhiteSpace(rtuName))
                {
                    // The first accepted row for an RTU fixes its Substation and Connection; later
                    // rows only add to Rows. A row without an IP address is skipped only while the
                    // device doesn't yet exist, so a later row for that RTU that has an IP can
                    // still create it.
                    if (!devices.ContainsKey(rtuName))
                    {
                        if (!row.TryGetValue("IP address", out string? ip) || string.IsNullOrWhiteSpace(ip))
                            continue;

                        string substation;

                        if (row.TryGetValue("Substation", out string? substationValue) && !string.IsNullOrWhiteSpace(substationValue))
                            substation = substationValue;
                        else
                            substation = rtuName;

                        string connection = $"{ip}:{processParams.Settings.DefaultDNP3Port}";

                        // The file name is appended straight to TagMapDirectory with no separator
                        // added, so the directory value must already end with one.
                        devices[rtuName] = new CIMDevice
                        {
                            Name = rtuName,
                            Substation = substation,
                            Connection = connection,
                            TagMapFileName = processParams.TagMapDirectory + rtuName + "-tagmap.csv"
                        };
                    }

                    devices[rtuName].Rows.Add(row);
                }
            }
        }

        // With no devices, neither the device CSV nor any tag map file is written.
        if (devices.Count == 0)
        {
            Console.WriteLine("     WARNING: No devices found in CIM export file.");
            return;
        }

        Console.WriteLine($"     Found {devices.Count:N0} devices in CIM export file");

        // Write composite device CSV file
        using (StreamWriter deviceCsvWriter = new StreamWriter(processParams.Settings.DeviceCSVFilePath))
        {
            deviceCsvWriter.WriteLine("Name,Substation,Connection,TagMapFileName");

            foreach (CIMDevice device in devices.Values)
            {
                deviceCsvWriter.WriteLine($"{device.Name},{device.Substation},{device.Connection},{device.TagMapFileName}");
            }
        }

        int index = 0;

        // Write each device's tag map file
        foreach (CIMDevice device in devices.Values)
        {
            using StreamWriter tagMapWriter = new StreamWriter(device.TagMapFileName);
            tagMapWriter.WriteLine("MapType,DNPIndex,TagName,AlternateTag,Scale,Negate,Concatenate,InvertSBit,InvertXBit");

            foreach (Dictionary<string, string> row in device.Rows)
            {
                string mapType;
                string telemetryType = row.GetValueOrDefault("Telemetry Type", "")?.Trim().ToLowerInvariant() ?? "";

                // The type is trimmed and lower-cased, so "Analog " matches. Discrete points map
                // to doubleBitBinary, and rows of any other type are left out of the tag map.
                switch (telemetryType)
                {
                    case "analog":
                        mapType = "analog";
                        break;
                    case "discrete":
                        mapType = "doubleBitBinary";
                        break;
                    default:
                        continue;
                }

                // GetValueOrDefault uses its default only when the column is missing, so a blank
                // index or tag is written as empty. The columns below instead restore their
                // default on blank input: a present but empty Scale becomes "1.0".
                string dnpIndex = row.GetValueOrDefault("PhysicalAddress", "0")?.Trim() ?? "0";
                string tag = row.GetValueOrDefault("Ouput name Slow", "")?.Trim() ?? "";
                string alternateTag = row.GetValueOrDefault("Telemetry SCADA CompositeID", "")?.Trim() ?? "";
                string scale = row.GetValueOrDefault("Scale", "1.0")?.Trim() ?? "";
                scale = string.IsNullOrEmpty(scale) ? "1.0" : scale;
                string negate = row.GetValueOrDefault("Negate", "FALSE")?.Trim() ?? "";
                negate = string.IsNullOrEmpty(negate) ? "FALSE" : negate;
                string concatenate = row.GetValueOrDefault("Concatenate", "FALSE")?.Trim() ?? "";
                concatenate = string.IsNullOrEmpty(concatenate) ? "FALSE" : concatenate;
                string invertSBit = row.GetValueOrDefault("InvertSBit", "FALSE")?.Trim() ?? "";
                invertSBit = string.IsNullOrEmpty(invertSBit) ? "FALSE" : invertSBit;
                string invertXBit = row.GetValueOrDefault("InvertXBit", "FALSE")?.Trim() ?? "";
                invertXBit = string.IsNullOrEmpty(invertXBit) ? "FALSE" : invertXBit;

                tagMapWriter.WriteLine($"{mapType},{dnpIndex},{tag},{alternateTag},{scale},{negate},{concatenate},{invertSBit},{invertXBit}");
            }

            index++;

            // A progress line is printed after the 25th, 50th and each further multiple of 25
            // devices.
            if (index % 25 == 0)
                Console.WriteLine($"     Processed {index:N0} devices...");
        }

        Console.WriteLine($"     Processed {index:N0} devices and created tag map files in \"{processParams.TagMapDirectory}\" directory");
    }
}
