using System;
using System.Linq;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents the ION event structured type.
/// </summary>
public class IONEvent : IONStructureTypeBase
{
    /// <summary>
    /// Represents the maximum possible event state value.
    /// </summary>
    public static readonly uint MaxEventState = Enum.GetValues(typeof(IONEventState)).Cast<uint>().Max();

    /// <summary>
    /// Both values are range-checked on set, so the fields always hold a priority of 0..255 and a
    /// state no higher than MaxEventState.
    /// </summary>
    private IONUInt m_priority;
    private IONUInt m_eventState;

    /// <summary>
    /// Gets/sets the priority.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> cannot be outside range when setting.</exception>
    [IONStructureProperty(1)]
    public IONUInt Priority
    {
        get => m_priority;
        set
        {
            if (value > byte.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(value));

            m_priority = value;
        }
    }

    /// <summary>
    /// Gets/sets the event state value.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> cannot be outside range when setting.</exception>
    [IONStructureProperty(2)]
    public IONUInt EventStateValue
    {
        get => m_eventState;
        set
        {
            // Only the upper bound is checked, so a value below the maximum that has no enum
            // member is still accepted.
            if (value > MaxEventState)
                throw new ArgumentOutOfRangeException(nameof(value));

            m_eventState = value;
        }
    }

    /// <summary>
    /// Gets/sets the <see cref="IONEventState"/>.
    /// </summary>
    public IONEventState EventState
    {
        // Reads and writes go through EventStateValue, so EventState gets the same range check.
        get => (IONEventState)(uint)EventStateValue;
        set => EventStateValue = (uint)value;
    }

    /// <summary>
    /// Gets/sets the cause handle.
    /// </summary>
    [IONStructureProperty(3)]
    public IONUInt CauseHandle { get; set; }

    /// <summary>
    /// Gets/sets the cause value
    /// </summary>
    [IONStructureProperty(4)]
    public IIONValue? CauseValue { get; set; }

    /// <summary>
    /// Gets/sets the effect handle.
    /// </summary>
    [IONStructureProperty(5)]
    public IONUInt EffectHandle { get; set; }

    /// <summary>
    /// Gets/sets the effect value.
    /// </summary>
    [IONStructureProperty(6)]
    public IIONValue? EffectValue { get; set; }

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.Event;
}
