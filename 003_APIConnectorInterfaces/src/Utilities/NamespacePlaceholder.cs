// IDuplicateXmlNodeTracker.cs and 052 import this namespace but take no type from it. A namespace
// with no type in it does not exist for a referencing assembly, so it holds a placeholder.

namespace APIConnectorInterfaces.Utilities
{
    internal static class NamespacePlaceholder
    {
    }
}
