/*
 * Maps one adapter record of the host's configuration database as a plain data class; each new
 * instance stamps its creation and update fields with the current UTC time and the process's user
 * name, so an insert need set them only to override.
 */
using Gemstone.Data.Model;
using System.ComponentModel.DataAnnotations;

namespace DNP3ConfigLoader;

/// <summary>
/// Represents the <see cref="CustomActionAdapter"/> model, one row of the host's
/// CustomActionAdapter table.
/// </summary>
public class CustomActionAdapter
{
    /// <summary>
    /// The true argument marks ID as an identity key that the database assigns.
    /// </summary>
    [PrimaryKey(true)]
    public int ID { get; set; }
    public Guid NodeID { get; set; }
    [StringLength(200)]
    public string AdapterName { get; set; } = string.Empty;
    public string AssemblyName { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    public int LoadOrder { get; set; }
    public bool Enabled { get; set; }
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    [StringLength(200)]
    public string CreatedBy { get; set; } = Environment.UserName;
    public DateTime UpdatedOn { get; set; } = DateTime.UtcNow;
    [StringLength(200)]
    public string UpdatedBy { get; set; } = Environment.UserName;
}
