/*
 * Diagnostics snapshot: a last-updated text plus a list of metrics, each with name, value, units
 * and notes as text.
 */
using System.Collections.Generic;

namespace APIConnectorWeb.ApiTypes
{
    public class API_Diagnostics
    {
        public string LastUpdated { get; set; }

        public IEnumerable<API_Metric> Metrics { get; set; }
    }

    public class API_Metric
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public string Units { get; set; }

        public string Notes { get; set; }
    }
}
