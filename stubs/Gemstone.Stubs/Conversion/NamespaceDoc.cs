// Stand-in for the maker's conversion library (Gemstone.Conversion), which no registry serves: the
// parts import the namespace and use nothing from it.

namespace Gemstone.Conversion
{
    /// <summary>
    /// Empty placeholder type that holds namespace documentation only.
    /// </summary>
    class NamespaceDoc
    {
    }
}
