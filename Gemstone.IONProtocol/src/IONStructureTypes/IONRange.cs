namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// This structure represents a range of sequential indices over a range of registers, stream items, or variables. 
/// For example, ranges in streams contain the stream indices of the first and last item in the range.
/// </summary>
/// <remarks>
/// Ranges are used in incremental reading of activity lists and log streams. A range of [0,0] indicates an empty range.
/// </remarks>
public class IONRange : IONStructureTypeBase
{
    /// <summary>
    /// Creates a new <see cref="IONRange"/>.
    /// </summary>
    public IONRange()
    {

    }

    /// <summary>
    /// Creates a new <see cref="IONRange"/>.
    /// </summary>
    /// <param name="start">Start index of range.</param>
    /// <param name="end">End index of the range.</param>
    public IONRange(IONUInt start, IONUInt end)
    {
        Start = start;
        End = end;
    }

    /// <summary>
    /// Gets/sets the start index of the range.
    /// </summary>
    [IONStructureProperty(1)]
    public IONUInt Start { get; set; }

    /// <summary>
    /// Gets/sets the end index of the range.
    /// </summary>
    [IONStructureProperty(2)]
    public IONUInt End { get; set; }

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.Range;
}
