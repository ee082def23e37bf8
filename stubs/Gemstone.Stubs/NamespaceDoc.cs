// Stand-in for the maker's core library (namespace Gemstone), which no registry serves.

namespace Gemstone
{
    /// <summary>
    /// Empty placeholder type that holds namespace documentation only.
    /// </summary>
    class NamespaceDoc
    {
    }
}
