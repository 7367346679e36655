/*
 * Marks code with a related type or enum value; the constructors store nothing, so the argument
 * exists only in metadata.
 */
using System;

namespace APIConnectorWeb.ApiTypes
{
    public class RelatesToAttribute : Attribute
    {
        public RelatesToAttribute(Type t)
        {
        }
        public RelatesToAttribute(Enum t)
        {
        }
    }
}
