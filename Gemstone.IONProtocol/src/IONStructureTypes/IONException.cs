using System;
using System.Linq;

namespace Gemstone.IONProtocol.IONStructureTypes;

/// <summary>
/// Represents the ION exception structured type.
/// </summary>
public class IONException : IONStructureTypeBase
{
    /// <summary>
    /// Holds the code so the setter can reject values above the largest IONExceptionCode member.
    /// </summary>
    private IONUInt m_exceptionCode;

    /// <summary>
    /// Represents the maximum possible exception code value.
    /// </summary>
    public static readonly uint MaxExceptionCode = Enum.GetValues(typeof(IONExceptionCode)).Cast<uint>().Max();

    #region [ Members ]

    /// <summary>
    /// Gets/sets the exception code value.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> cannot be outside range when setting.</exception>
    [IONStructureProperty(1)]
    public IONUInt ExceptionCodeValue
    {
        get => m_exceptionCode;
        set
        {
            if (value > MaxExceptionCode)
                throw new ArgumentOutOfRangeException(nameof(value));

            m_exceptionCode = value;
        }
    }

    /// <summary>
    /// Gets/sets the <see cref="IONExceptionCode"/>.
    /// </summary>
    public IONExceptionCode ExceptionCode
    {
        // Routed through ExceptionCodeValue so enum assignments get the same range check.
        get => (IONExceptionCode)(uint)ExceptionCodeValue;
        set => ExceptionCodeValue = (uint)value;
    }

    /// <summary>
    /// Gets/sets the exception value.
    /// </summary>
    [IONStructureProperty(2)]
    public IIONValue? ExceptionValue { get; set; }

    /// <summary>
    /// Gets/sets the reason.
    /// </summary>
    [IONStructureProperty(3)]
    public IONString? Reason { get; set; }

    /// <summary>
    /// Gets the <see cref="IONStructureType"/>.
    /// </summary>
    public override IONStructureType Type => IONStructureType.Exception;

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Returns a <see cref="string"/> that represents the current <see cref="Object"/>.
    /// </summary>
    /// <returns>
    /// A <see cref="string"/> that represents the current <see cref="Object"/>.
    /// </returns>
    public override string ToString() => $"ION Exception: {Reason} [{ExceptionCode}]{(ExceptionValue is null ? "" : $": {ExceptionValue}")}";
    #endregion
}
