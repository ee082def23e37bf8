using Gemstone.Data;
using Gemstone.Data.Model;
using System.ComponentModel.DataAnnotations;

namespace DNP3ConfigLoader
{
    /// <summary>
    /// Represents the <see cref="CustomFilterAdapter"/> model
    /// </summary>
    /// <remarks>
    /// We are retrieving data from custom adapters to determine created filter records are valid -- not very convenient. Preferable place to put this would be
    /// inside the openPDC: https://github.com/GridProtectionAlliance/openPDC/blob/master/src/openPDC/DataModel/CustomAdapters.cs. Although it doesn't break
    /// anything right now, future compatibility could be an issue.
    /// </remarks>
    public class CustomFilterAdapter
    {
        /// <summary>
        /// Database-assigned key; 0 means the record is not stored yet, which decides between
        /// insert and update.
        /// </summary>
        [PrimaryKey(true)]
        public int ID { get; set; }
        public Guid NodeID { get; set; }
        /// <summary>
        /// Lengths limited to 200 characters, matching the other audit-name fields below.
        /// </summary>
        [StringLength(200)]
        public string AdapterName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults name the DynamicCalculator filter type, but GetCustomFilterAdapterRecord
        /// overwrites both values on every write.
        /// </summary>
        public string AssemblyName { get; set; } = "DynamicCalculator.dll";
        public string TypeName { get; set; } = "DynamicCalculator.DynamicFilter";
        /// <summary>
        /// No default, so a new record holds null until a connection string is assigned.
        /// </summary>
        public string ConnectionString { get; set; }
        public int LoadOrder { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Audit fields default to the UTC time and user at construction; the operations set them
        /// again before saving.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        [StringLength(200)]
        public string CreatedBy { get; set; } = Environment.UserName;
        public DateTime UpdatedOn { get; set; } = DateTime.UtcNow;
        [StringLength(200)]
        public string UpdatedBy { get; set; } = Environment.UserName;
    }
}

namespace DNP3ConfigLoader.TableOperations
{
    /// <summary>
    /// This class contains methods that interface with the <see cref="TableOperations{T}"/> class to query 
    /// and/or create records related to <see cref="CustomFilterAdapter"/>
    /// </summary>
    public static class CustomFilterAdapterOperations
    {
        /// <summary>
        /// Represents a query and creation for a single CustomFilterAdapter record.
        /// </summary>
        /// <returns>
        /// The specified CustomFilterAdapter record, or null if the query failed or the record could not be created for any other reason.
        /// </returns>
        public static CustomFilterAdapter GetCustomFilterAdapterRecord(AdoDataConnection connection, Guid nodeID, string adapterName, string assemblyName, 
            string typeName, string connectionString, int loadOrder, bool enabled)
        {
            // Follows the same flow as the custom action adapter, but against the filter adapter
            // table, with RUNTIME rows tagged "CustomFilterAdapter". Upsert keyed on AdapterName.
            try
            {
                TableOperations<CustomFilterAdapter> adapterTable = new(connection);

                // Search for the database adapter record
                CustomFilterAdapter adapterRecord = adapterTable.QueryRecordWhere("AdapterName = {0}", adapterName);

                // If the record was found, check each field for required changes and return the existing record
                // if there were no differences. Otherwise, create a new record if the adapter record was not found.
                if (adapterRecord is not null)
                {
                    // Only these fields trigger a write. An unchanged record returns early, so no
                    // RUNTIME row is checked for it.
                    if (adapterRecord.NodeID == nodeID &&
                        adapterRecord.AssemblyName == assemblyName &&
                        adapterRecord.TypeName == typeName &&
                        adapterRecord.ConnectionString == connectionString &&
                        adapterRecord.LoadOrder == loadOrder &&
                        adapterRecord.Enabled == enabled) { return adapterRecord; }
                }
                else
                {
                    // A new record starts with the model defaults, and all of them are overwritten
                    // below except the audit times.
                    adapterRecord = new CustomFilterAdapter();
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
                    // Re-queried by name to get the ID the database assigned; a null result skips
                    // the runtime step.
                    adapterRecord = adapterTable.QueryRecordWhere("AdapterName = {0}", adapterName);
                }
                else
                {
                    adapterTable.UpdateRecord(adapterRecord);
                }

                // Ensure that a RUNTIME record exists for the adapter
                if (adapterRecord is not null)
                    DeviceOperations.EnsureRuntimeRecord(connection, adapterRecord.ID, "CustomFilterAdapter");

                return adapterRecord;
            }
            catch (Exception ex)
            {
                // Report the error and return no record
                Console.WriteLine($"Error occurred while reading or creating CustomFilterAdapter record for \"{adapterName}\": {ex.Message}");
                // Any exception, including one from EnsureRuntimeRecord, results in null.
                return null;
            }
        }
    }
}
