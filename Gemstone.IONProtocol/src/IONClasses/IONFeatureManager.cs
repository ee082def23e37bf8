using System;
using System.Diagnostics.CodeAnalysis;

namespace Gemstone.IONProtocol.IONClasses;

/// <summary>
/// Represents the device's feature manager: the handles of its manager modules, read once from the
/// feature manager register, indexed by <see cref="IONClassType"/> (0 where there is none).
/// </summary>
public class IONFeatureManager
{
    private readonly IONMasterStation m_masterStation;
    private readonly uint[] m_managerHandles;

    /// <summary>
    /// Reads the feature manager register of the device that <paramref name="masterStation"/> is connected to.
    /// </summary>
    /// <param name="masterStation">The connected master station.</param>
    public IONFeatureManager(IONMasterStation masterStation)
    {
        m_masterStation = masterStation;

        IONProgram program = masterStation.CreateProgram((ushort)IONHandle.FeatureManager, IONMethod.Read);
        IONUIntArray? handles = masterStation.ExecuteProgramAsync<IONUIntArray>(program).GetAwaiter().GetResult();

        m_managerHandles = handles ?? throw new InvalidOperationException("Device returned no feature manager register");
    }

    /// <summary>
    /// Tries to get the manager class for the desired <paramref name="classType"/>.
    /// </summary>
    /// <param name="classType">Class type for desired manager class.</param>
    /// <param name="managerClass">Found manager class if successful; otherwise, <see langword="null"/>.</param>
    /// <returns><see langword="true"/> if the device has a manager for <paramref name="classType"/>.</returns>
    public bool TryGetManagerClass(IONClassType classType, [NotNullWhen(true)] out IONManagerClass? managerClass)
    {
        int index = (int)classType;
        uint handle = index >= 0 && index < m_managerHandles.Length ? m_managerHandles[index] : 0;

        managerClass = handle == 0 ? null : m_masterStation.GetRegisterClass<IONManagerClass>((ushort)handle);
        return managerClass is not null;
    }
}
