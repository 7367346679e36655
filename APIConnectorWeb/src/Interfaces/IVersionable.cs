/*
 * Exposes a Versions string, which both notification interfaces inherit.
 */
namespace APIConnectorWeb.Interfaces
{
    public interface IVersionable
    {
        string Versions { get; }
    }
}
