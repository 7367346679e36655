// Namespaces the code imports that hold nothing it uses; declared so the imports resolve.
namespace APIConnectorWeb.Nancy.Events { }
namespace APIConnectorWeb.Nancy.Modules.WebAPITableRequest.Content.Meta { }
