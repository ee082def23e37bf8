namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>Represents the ION profile structure type.</summary>
public class IONProfile : IONStructureTypeBase
{
    /// <summary>Gets/sets the index table.</summary>
    [IONStructureProperty(1)]
    public IONUIntArray? IndexTable { get; set; }

    /// <summary>Gets/sets the activity list.</summary>
    [IONStructureProperty(2)]
    public IONUIntArray? ActivityList { get; set; }

    /// <summary>Gets the <see cref="IONStructureType"/>.</summary>
    public override IONStructureType Type => IONStructureType.Profile;
}
