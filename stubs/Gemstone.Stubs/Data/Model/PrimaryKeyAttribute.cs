// Stand-in for the maker's data library (Gemstone.Data.Model), which no registry serves.

namespace Gemstone.Data.Model;

/// <summary>
/// Marks a model property as the table's primary key; an identity key is assigned by the database.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PrimaryKeyAttribute(bool isIdentity) : Attribute
{
    /// <summary>
    /// Gets whether the database assigns the key.
    /// </summary>
    public bool IsIdentity { get; } = isIdentity;
}
