using System;

namespace APIConnectorInterfaces.Interfaces
{
    /// <summary>
    /// Options the host passes with a table request it hands to the table request processor.
    /// </summary>
    public class AdditionalProcessHttpRequestCfg
    {
        /// <summary>
        /// Runs once, before the first byte of the response body is written, while headers can
        /// still be set.
        /// </summary>
        public Action<IWebRequestAndResponse> OnBeforeFirstWrite { get; set; }
    }
}
