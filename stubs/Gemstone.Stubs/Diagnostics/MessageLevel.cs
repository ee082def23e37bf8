// Stand-in for the maker's diagnostics library (Gemstone.Diagnostics), which no registry serves.

namespace Gemstone.Diagnostics;

/// <summary>
/// Severity of a logged message.
/// </summary>
public enum MessageLevel
{
    /// <summary>Detail for debugging.</summary>
    Debug,
    /// <summary>Information.</summary>
    Info,
    /// <summary>Something to look at.</summary>
    Warning,
    /// <summary>A failure.</summary>
    Error,
    /// <summary>A failure that stops the work.</summary>
    Critical
}
