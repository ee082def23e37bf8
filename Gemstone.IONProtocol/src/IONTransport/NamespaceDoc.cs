/*
 * Declares an empty internal class in this namespace, with no members or behavior.
 */
namespace Gemstone.IONProtocol.IONTransport
{
    class NamespaceDoc
    {
    }
}
