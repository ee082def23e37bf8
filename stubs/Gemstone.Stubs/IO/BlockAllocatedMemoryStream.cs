// Stand-in for the maker's IO library (Gemstone.IO), which no registry serves: a plain memory stream.

namespace Gemstone.IO;

/// <summary>
/// A memory stream.
/// </summary>
public class BlockAllocatedMemoryStream : MemoryStream
{
}
