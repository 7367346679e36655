/*
 * Outgoing view of a connector table: names, notes, tags, raw flag, batch and async support, and
 * special requirements as text.
 */
using System.Collections.Generic;
using System.Linq;
using APIConnectorInterfaces.Tables_and_Data.Parameters;

namespace APIConnectorWeb.ApiTypes
{
    public class API_Table
    {
        public string Name { get; set; }

        public IEnumerable<string> SpecialTableRequirements { get; set; }

        public string FriendlyName { get; set; }

        public string[] Tags { get; set; }

        public string Notes { get; set; }

        public bool? SupportsAsync { get; set; }

        public bool SupportsBatch { get; set; }

        public bool IsRaw { get; set; }

        /// <summary>
        /// Copies fields from a TableDefinition. Tags are copied into an array now, but
        /// requirements use a deferred Select, so each read runs ToString again and shows later
        /// changes to the source. SupportsAsync stays nullable as in the source.
        /// </summary>
        public static API_Table From(TableDefinition t)
        {
            return new API_Table
            {
                FriendlyName = t.FriendlyName,
                IsRaw = t.IsRaw,
                Name = t.Name,
                Notes = t.Notes,
                SpecialTableRequirements = t.SpecialTableRequirements.Select(a => a.ToString()),
                SupportsBatch = t.SupportBatchRequests,
                SupportsAsync = t.SupportAsyncRequests,
                Tags = t.Tags.ToArray(),
            };
        }
    }
}
