// Namespaces that some callers import but take no type from. A namespace with no type in it
// does not exist for a referencing assembly, so each holds an internal placeholder.

namespace APIConnectorInterfaces.Tables_and_Data.Vis
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Tables
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Results
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Results.APIDataTables
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Meta_Data
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Guards
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.DataConverters
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.DataSerialisers
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.ParameterGrouping
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.ConcreteImplementations
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.CommonTables
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.APIRequests
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Sels.Selectors
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Sels.Selectors.notes
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Sels.SelTransformations
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Sels.Transforms.XmlTransforms.SingleValue
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Tables_and_Data.Parameters.Param_UI
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace APIConnectorInterfaces.Implementations
{
    internal static class NamespacePlaceholder
    {
    }
}
