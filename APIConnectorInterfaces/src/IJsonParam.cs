/*
 * A JSON parameter that reports whether it is valid. The new modifier re-declares ToString as a
 * member implementers must supply for this interface.
 */
namespace APIConnectorInterfaces
{
    public interface IJsonParam
    {
        bool IsValid { get; }

        new string ToString();
    }
}
