// Stand-in for the maker's IO library (Gemstone.IO), which no registry serves.

namespace Gemstone.IO;

/// <summary>
/// File path helpers.
/// </summary>
public static class FilePath
{
    /// <summary>
    /// Gives the full path; a relative one is taken against the current directory.
    /// </summary>
    public static string GetAbsolutePath(string filePath) => Path.GetFullPath(filePath);
}
