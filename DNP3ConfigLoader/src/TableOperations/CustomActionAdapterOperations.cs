using Gemstone.Data;
using Gemstone.Data.Model;

namespace DNP3ConfigLoader.TableOperations;

public static class CustomActionAdapterOperations
{
    /// <summary>
    /// Represents a query and creation for a single CustomActionAdapter record.
    /// </summary>
    /// <returns>
    /// The specified CustomActionAdapter record, or null if the query failed or the record could not be created for any other reason.
    /// </returns>
    public static CustomActionAdapter GetCustomActionAdapterRecord(AdoDataConnection connection, Guid nodeID, string adapterName, string assemblyName, 
        string typeName, string connectionString, int loadOrder, bool enabled)
    {
        // Upsert keyed on AdapterName. An unchanged record is returned without any write, and in
        // that case EnsureRuntimeRecord is not called.
        try
        {
            TableOperations<CustomActionAdapter> adapterTable = new(connection);

            // Search for the database adapter record
            CustomActionAdapter adapterRecord = adapterTable.QueryRecordWhere("AdapterName = {0}", adapterName);

            // If the record was found, check each field for required changes and return the existing record
            // if there were no differences. Otherwise, create a new record if the adapter record was not found.
            if (adapterRecord is not null)
            {
                // Only these fields decide whether a write is needed; CreatedOn, UpdatedOn and
                // UpdatedBy differences are ignored.
                if (adapterRecord.NodeID == nodeID &&
                    adapterRecord.AssemblyName == assemblyName &&
                    adapterRecord.TypeName == typeName &&
                    adapterRecord.ConnectionString == connectionString &&
                    adapterRecord.LoadOrder == loadOrder &&
                    adapterRecord.Enabled == enabled) { return adapterRecord; }
            }
            else
            {
                adapterRecord = new CustomActionAdapter();
            }

            // Update the adapter record with the specified settings
            adapterRecord.NodeID = nodeID;
            adapterRecord.AdapterName = adapterName;
            adapterRecord.AssemblyName = assemblyName;
            adapterRecord.TypeName = typeName;
            adapterRecord.ConnectionString = connectionString;
            adapterRecord.LoadOrder = loadOrder;
            adapterRecord.Enabled = enabled;
            adapterRecord.UpdatedOn = DateTime.UtcNow;
            adapterRecord.UpdatedBy = Environment.UserName;

            // If the adapter record doesn't exist, define the record creation information and add the new record.
            // Otherwise, update the existing record with the updated information.
            if (adapterRecord.ID == 0)
            {
                adapterRecord.CreatedOn = DateTime.UtcNow;
                adapterRecord.CreatedBy = Environment.UserName;
                adapterTable.AddNewRecord(adapterRecord);
                // Re-queried by name so the returned record carries the ID the database assigned.
                // A null result skips the runtime step and is returned as null.
                adapterRecord = adapterTable.QueryRecordWhere("AdapterName = {0}", adapterName);
            }
            else
            {
                adapterTable.UpdateRecord(adapterRecord);
            }

            // Ensure that a RUNTIME record exists for the adapter
            if (adapterRecord is not null)
                DeviceOperations.EnsureRuntimeRecord(connection, adapterRecord.ID, "CustomActionAdapter");

            return adapterRecord;
        }
        catch (Exception ex)
        {
            // Report the error and return no record
            Console.WriteLine($"Error occurred while reading or creating CustomActionAdapter record for \"{adapterName}\": {ex.Message}");
            // Every exception, including those from EnsureRuntimeRecord, ends here, so callers
            // must handle a null result.
            return null;
        }
    }
}
