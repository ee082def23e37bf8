namespace Gemstone.Security.AccessControl;

/// <summary>
/// Represents possible levels of access that a user has for a given resource.
/// </summary>
public enum ResourceAccessLevel
{
    /// <summary>
    /// User can view the resource, but cannot make changes.
    /// </summary>
    View,
    /// <summary>
    /// User can view and edit the resource.
    /// </summary>
    Edit,
    /// <summary>
    /// User can view, edit, and administer the resource.
    /// </summary>
    Admin,
    /// <summary>
    /// User has special administrator privileges.
    /// </summary>
    /// <remarks>
    /// Always allows user access.
    /// </remarks>
    Special
}
