// Namespaces the code imports that hold nothing it uses; declared so the imports resolve.
namespace APIConnectorInterfaces.Plugins.SimplePlugin { }
namespace APIConnectorInterfaces.Sign { }
namespace APIConnectorInterfaces.ConnectorDetails { }
namespace APIConnectorWeb.Plugins { }
namespace APIConnectorWeb.Nancy.Pages { }
namespace APIConnectorWeb.Services.Cache { }
