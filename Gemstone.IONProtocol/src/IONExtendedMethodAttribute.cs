using System;

namespace Gemstone.IONProtocol;

/// <summary>
/// Defines an <see cref="Attribute"/> to mark <see cref="IONExtendedFunctions"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class IONExtendedMethodAttribute : Attribute
{
}
