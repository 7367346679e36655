/*
 * Carries a success flag together with a text detail about the result.
 */
using System;

namespace APIConnectorWeb.ApiTypes
{
    public class API_LefResult
    {
        public bool Success { get; set; }
        public String AdditionalInfo { get; set; }
    }
}
