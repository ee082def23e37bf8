using System;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents the ION calendar structure type.
/// </summary>
/// <remarks>
/// This structure was consolidated from Schedule as part of Meter Database Consolidation.
/// </remarks>
public class IONCalendar : IONStructureTypeBase
{
    /// <summary>
    /// Gets/sets the start date.
    /// </summary>
    [IONStructureProperty(1)]
    public IONDate? StartDate { get; set; }

    /// <summary>
    /// Gets/sets the list of days.
    /// </summary>
    [IONStructureProperty(2)]
    public IONUIntArray? ListOfDays { get; set; }

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.Calendar;
}
