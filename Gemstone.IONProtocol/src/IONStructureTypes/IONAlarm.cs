using System;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents the ION alarm structure type.
/// </summary>
public class IONAlarm : IONStructureTypeBase
{
    /// <summary>
    /// Priority is held in a field so the setter can enforce the 0..255 range.
    /// </summary>
    private IONUInt m_priority;

    /// <summary>
    /// Gets/sets the effect handler.
    /// </summary>
    [IONStructureProperty(1)]
    public IONUInt EffectHandle { get; set; }

    /// <summary>
    /// Gets/sets the transitions.
    /// </summary>
    [IONStructureProperty(2)]
    public IONUInt Transitions { get; set; }

    /// <summary>
    /// Gets/sets the priority. Lower value indicates higher priority.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> cannot be outside range when setting.</exception>
    [IONStructureProperty(3)]
    public IONUInt Priority
    {
        get => m_priority;
        set
        {
            // Priority must fit in one byte; for example 256 throws.
            if (value > byte.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(value));

            m_priority = value;
        }
    }

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.Alarm;
}
