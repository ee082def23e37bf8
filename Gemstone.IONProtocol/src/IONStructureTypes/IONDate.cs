using System;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents a date structure type.
/// </summary>
public class IONDate : IONStructureTypeBase
{
    /// <summary>
    /// A backing value of 0 means "not set"; the getters report 1 in that case.
    /// </summary>
    private IONUInt m_month, m_day;

    /// <summary>
    /// Gets/sets the year.
    /// </summary>
    [IONStructureProperty(1)]
    public IONUInt Year { get; set; }

    /// <summary>
    /// Gets/sets the month. Default is 1.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> cannot be outside range when setting.</exception>
    [IONStructureProperty(2)]
    public IONUInt Month
    {
        // A month of 0 cannot be assigned through the setter, so it can only come from the
        // default, and it reads back as 1.
        get => m_month == 0 ? (IONUInt)1 : m_month;
        set
        {
            if (value < 1 || value > 12)
                throw new ArgumentOutOfRangeException(nameof(value));

            m_month = value;
        }
    }

    /// <summary>
    /// Gets/sets the day. Default is 1.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> cannot be outside range when setting.</exception>
    [IONStructureProperty(3)]
    public IONUInt Day
    {
        get => m_day == 0 ? (IONUInt)1 : m_day;
        set
        {
            // Only the range 1..31 is checked; the day is not validated against the month or year,
            // so 31 is accepted for February.
            if (value < 1 || value > 31)
                throw new ArgumentOutOfRangeException(nameof(value));

            m_day = value;
        }
    }

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.Date;
}
