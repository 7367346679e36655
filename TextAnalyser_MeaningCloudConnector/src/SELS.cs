/*
 * Holds the field lists used to read sentiment results at four levels: whole text, sentence,
 * entity and concept. Each list mixes path selectors, some typed as Int, with one computed
 * selector that turns the short score_tag code into a phrase through the shared lookup table.
 */
using System.Collections.Generic;
using APIConnectorInterfaces.Tables_and_Data;
using APIConnectorInterfaces.Tables_and_Data.Sels;

namespace TextAnalyser_MeaningCloudConnector
{
	internal class SELS
	{
		/// <summary>
		/// Maps the six score_tag codes to phrases. Dictionary lookup is case-sensitive, so "p+"
		/// does not match "P+".
		/// </summary>
		private static readonly IDictionary<string, string> score_tag_expanded_lookup = new Dictionary<string, string>{
				{"P+","strong positive"},
				{"P","positive"},
				{"NEU","neutral"},
				{"N","negative"},
				{"N+","strong negative"},
				{"NONE","without sentiment"}
		};

		/// <summary>
		/// Builds a new selector on each call, so each list gets its own instance. The value
		/// function reads the node's score_tag text and looks it up, so "N+" yields "strong
		/// negative". A code outside the six keys throws KeyNotFoundException.
		/// </summary>
		private static SelectorFunction createScoreTagExpandedSel()
		{
			return new SelectorFunction("score_tag_expanded")
			{
				GetValue =
					 (n, m) =>
			 {
				 var scoreTag = n?["score_tag"].InnerText;
				 return score_tag_expanded_lookup?[scoreTag];
			 }
			};
		}

		internal static readonly IList<Selector> SentimentOverall = new List<Selector> {
			new SelectorXPath {XPath="status/msg", Name="status"},
			new SelectorXPath("status_info"),
			new SelectorXPath("model"),
			new SelectorXPath("score_tag"),
			createScoreTagExpandedSel(),
			new SelectorXPath("agreement"),
			new SelectorXPath("subjectivity"),
			new SelectorXPath("confidence") { Type= eDataType.Int },
			new SelectorXPath("irony")
		};

		/// <summary>
		/// The inip and endp fields are read as Int and hold the sentence's start and end
		/// positions.
		/// </summary>
		internal static readonly IList<Selector> SentimentBySentence = new List<Selector>{
			new SelectorXPath("text"),
			new SelectorXPath("inip") { Type= eDataType.Int },
			new SelectorXPath("endp") { Type = eDataType.Int },
			new SelectorXPath("bop"),
			new SelectorXPath("confidence") { Type= eDataType.Int },
			new SelectorXPath("score_tag"),
			createScoreTagExpandedSel(),
			new SelectorXPath("agreement")
		};

		internal static readonly IList<Selector> SentimentByEntity = new List<Selector>
		{
			new SelectorXPath("form"),
			new SelectorXPath("id"),
			new SelectorXPath("type"),
			new SelectorXPath("score_tag"),
			createScoreTagExpandedSel()
		};

		/// <summary>
		/// Has the same fields as the entity list.
		/// </summary>
		internal static readonly IList<Selector> SentimentByConcept = new List<Selector>
		{
			new SelectorXPath("form"),
			new SelectorXPath("id"),
			new SelectorXPath("type"),
			new SelectorXPath("score_tag"),
			createScoreTagExpandedSel()
		};
	}
}
