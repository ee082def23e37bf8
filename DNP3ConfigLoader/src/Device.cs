/*
 * Maps one device record as a plain data class, with audit fields that default at construction to
 * the current UTC time and the process's user name.
 */
using Gemstone.Data.Model;
using System.ComponentModel.DataAnnotations;

namespace DNP3ConfigLoader;

/// <summary>
/// Represents the <see cref="Device"/> model, one row of the host's Device table.
/// </summary>
public class Device
{
    [PrimaryKey(true)]
    public int ID { get; set; }
    public Guid NodeID { get; set; }
    public Guid UniqueID { get; set; }
    [StringLength(200)]
    public string Acronym { get; set; } = string.Empty;
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// HistorianID and ProtocolID are nullable, so a device can be saved with neither set.
    /// </summary>
    public int? HistorianID { get; set; }
    public int? ProtocolID { get; set; }
    public string ConnectionString { get; set; } = string.Empty;
    public bool IsConcentrator { get; set; }
    public int AccessID { get; set; }
    public bool Enabled { get; set; }
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    [StringLength(200)]
    public string CreatedBy { get; set; } = Environment.UserName;
    /// <summary>
    /// The class never refreshes UpdatedOn itself, so code that changes a row must set it again.
    /// </summary>
    public DateTime UpdatedOn { get; set; } = DateTime.UtcNow;
    [StringLength(200)]
    public string UpdatedBy { get; set; } = Environment.UserName;
}
