using System;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Marks a property that is part of ION structures so that they can be automatically created and parsed from devices.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class IONStructurePropertyAttribute : Attribute
{
    /// <summary>
    /// Creates a new structure property.
    /// </summary>
    /// <param name="order">Order of the property in the structure.</param>
    public IONStructurePropertyAttribute(int order) => Order = order;
    /// <summary>Gets the order of the property in the structure.</summary>
    public int Order { get; }
}
