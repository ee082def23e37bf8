/*
 * Maps one measurement record, which refers to a device through DeviceID and is identified both by
 * the database-assigned PointID and by SignalID; audit fields default at construction to the
 * current UTC time and the process's user name.
 */
using Gemstone.Data.Model;
using System.ComponentModel.DataAnnotations;

namespace DNP3ConfigLoader;

/// <summary>
/// Represents the <see cref="Measurement"/> model, one row of the host's Measurement table.
/// </summary>
public class Measurement
{
    [PrimaryKey(true)]
    public int PointID { get; set; }
    public Guid SignalID { get; set; }
    public int? HistorianID { get; set; }
    public int DeviceID { get; set; }
    [StringLength(200)]
    public string PointTag { get; set; } = string.Empty;
    public string AlternateTag { get; set; } = string.Empty;
    public int SignalTypeID { get; set; }
    [StringLength(200)]
    public string SignalReference { get; set; } = string.Empty;
    /// <summary>
    /// Multiplier starts at 1 rather than the type's default of 0, so a new row does not carry a
    /// zero multiplier unless one is set.
    /// </summary>
    public double Multiplier { get; set; } = 1.0D;
    public double Adder { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool Internal { get; set; }
    public bool Subscribed { get; set; }
    public bool Enabled { get; set; }
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    [StringLength(200)]
    public string CreatedBy { get; set; } = Environment.UserName;
    public DateTime UpdatedOn { get; set; } = DateTime.UtcNow;
    [StringLength(200)]
    public string UpdatedBy { get; set; } = Environment.UserName;
}
