using System;
using Gemstone.IONProtocol.IONStructureTypes;

namespace Gemstone.IONProtocol;

/// <summary>
/// Represents an <see cref="IONException"/> that an ION device returned for a program.
/// </summary>
/// <param name="program">The program the device answered.</param>
/// <param name="exception">The exception the device returned.</param>
public class IONApplicationLayerException(IONProgram program, IONException exception) : Exception(exception.ToString())
{
    /// <summary>
    /// Gets the program the device answered.
    /// </summary>
    public IONProgram Program { get; } = program;

    /// <summary>
    /// Gets the exception the device returned.
    /// </summary>
    public IONException IONException { get; } = exception;
}
