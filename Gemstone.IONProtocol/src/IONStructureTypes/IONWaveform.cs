namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents the ION waveform structured type: samples taken from a start time at a fixed rate.
/// </summary>
public class IONWaveform : IONStructureTypeBase
{
    /// <summary>
    /// Gets/sets the time of the first sample.
    /// </summary>
    [IONStructureProperty(1)]
    public IONTime? Timestamp { get; set; }

    /// <summary>
    /// Gets/sets the number of samples per power system cycle.
    /// </summary>
    [IONStructureProperty(2)]
    public IONUInt SamplesPerCycle { get; set; }

    /// <summary>
    /// Gets/sets the samples.
    /// </summary>
    [IONStructureProperty(3)]
    public IONIntArray? Samples { get; set; }

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.Waveform;
}
