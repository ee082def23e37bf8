using System;

namespace Gemstone.SELProtocol;

/// <summary>
/// Represents an exception thrown in relation to the SEL protocol.
/// </summary>
public class SELException : Exception
{
    /// <summary>
    /// Creates an instance of <see cref="SELException"/>.
    /// </summary>
    /// <param name="responseText">Raw response text.</param>
    public SELException(string responseText)
        : base(responseText)
    {
    }
}
