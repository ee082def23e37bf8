using Gemstone.Data;
using Gemstone.Data.Model;

namespace DNP3ConfigLoader.TableOperations;

public static class DeviceOperations
{
    /// <summary>
    /// Represents a query and creation for a single device record.
    /// </summary>
    /// <returns>
    /// The specified device record, or null if the query failed or the record could not be created for any other reason.
    /// </returns>
    public static Device GetDeviceRecord(AdoDataConnection connection, Guid nodeID, int? historianID, int? protocolID, string deviceAcronym, string deviceName, 
        string connectionString)
    {
        // Upsert keyed on the device Acronym; deviceName and the IDs are matched as values.
        try
        {
            TableOperations<Device> deviceTable = new(connection);
            
            // Search for the database device
            Device deviceRecord = deviceTable.QueryRecordWhere("Acronym = {0}", deviceAcronym);

            // If the device was found, check each field for required changes and return the existing device
            // if there were no differences. Otherwise, create a new device if the device record was not found.
            if (deviceRecord is not null)
            { 
                // Only these five fields are compared, so differences in IsConcentrator, AccessID
                // or Enabled alone do not cause a write. A matching device returns early without
                // checking its RUNTIME row. Nullable IDs compare equal when both are null.
                if (deviceRecord.NodeID == nodeID &&
                    deviceRecord.HistorianID == historianID &&
                    deviceRecord.ProtocolID == protocolID &&
                    deviceRecord.Name == deviceName &&
                    deviceRecord.ConnectionString == connectionString) { return deviceRecord; }
            }
            else
            {
                // A new UniqueID is generated only for new devices; existing devices keep theirs.
                deviceRecord = new Device { UniqueID = Guid.NewGuid() };
            }

            // Update the device record with the specified settings
            deviceRecord.NodeID = nodeID;
            deviceRecord.Acronym = deviceAcronym;
            deviceRecord.Name = deviceName;
            deviceRecord.HistorianID = historianID;
            deviceRecord.ProtocolID = protocolID;
            deviceRecord.ConnectionString = connectionString;
            deviceRecord.IsConcentrator = false;
            // Every device written here gets AccessID 0, is enabled, and is not a concentrator.
            deviceRecord.AccessID = 0;
            deviceRecord.Enabled = true;
            deviceRecord.UpdatedOn = DateTime.UtcNow;
            deviceRecord.UpdatedBy = Environment.UserName;

            // If the device record doesn't exist, define the record creation information and add the new record.
            // Otherwise, update the existing record with the updated information.
            if (deviceRecord.ID == 0)
            {
                deviceRecord.CreatedOn = DateTime.UtcNow;
                deviceRecord.CreatedBy = Environment.UserName;
                deviceTable.AddNewRecord(deviceRecord);
                // Re-queried by acronym so the returned record carries the ID the database
                // assigned.
                deviceRecord = deviceTable.QueryRecordWhere("Acronym = {0}", deviceAcronym);
            }
            else
            {
                deviceTable.UpdateRecord(deviceRecord);
            }

            // Ensure that a RUNTIME record exists for the device
            if (deviceRecord is not null)
                EnsureRuntimeRecord(connection, deviceRecord.ID, "Device");

            return deviceRecord;
        }
        catch (Exception ex)
        {
            // Report the error and return no record
            Console.WriteLine($"Error occurred while reading or creating Device record for \"{deviceName}\": {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Adds a RUNTIME row for the source ID and table name only when none exists; existing rows are
    /// left unchanged. Exceptions propagate to the caller.
    /// </summary>
    public static void EnsureRuntimeRecord(AdoDataConnection connection, int sourceID, string sourceTable)
    {
        TableOperations<Runtime> runtimeTable = new(connection);
        Runtime runtimeRecord = runtimeTable.QueryRecordWhere("SourceID = {0} AND SourceTable = {1}", sourceID, sourceTable);

        if (runtimeRecord is null)
        {
            runtimeRecord = new Runtime
            {
                SourceID = sourceID,
                SourceTable = sourceTable
            };
            runtimeTable.AddNewRecord(runtimeRecord);
        }
    }
}
