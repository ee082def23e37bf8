using System;
using Gemstone.Diagnostics;

namespace Gemstone.Timeseries.Model;

/// <summary>
/// Represents a log messages in the UI.
/// </summary>
public class UILogMessage
{
    /// <summary>
    /// Gets or sets the source of the log message.
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// Gets or sets the log message.
    /// </summary>
    public string? Message { get; set; }

    /// <summary>
    /// Gets or sets the timestamp when the log message happened.
    /// </summary>
    public DateTime TimeStamp { get; set; }

    /// <summary>
    /// The level of the log message.
    /// </summary>
    public MessageLevel Level { get; set; }
}
