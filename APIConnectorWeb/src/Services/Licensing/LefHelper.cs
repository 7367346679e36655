/*
 * Interprets a parsed LEF for this product. It checks that the product level falls within its
 * feature dates at the release date, that any time limit covers today, and that a Sense LEF also
 * enables web connectors with a current subscription. It also reads single tagged lines straight
 * from the raw LEF text. LefService uses these checks to decide whether a LEF is acceptable, and
 * LicenceManager uses them to read expiry dates, editions and per-connector flags.
 */
using System;
using System.Linq;
using APIConnectorWeb.Services.Licensing;
using Qlik.Sense.Lef;
using ILefParser = Qlik.Sense.Lef.ILefParser;

namespace APIConnectorWeb.Services.Licensing
{
    internal static class LefHelper
	{
		/// <summary>
		/// The first product-level feature whose value is the Qwc or Sense level is tested against
		/// the release date, so a build released outside that feature's window counts as expired. A
		/// time-limit feature is tested against today. A LEF with neither feature is never expired
		/// here.
		/// </summary>
		internal static bool IsExpired(ILefParser parser, DateTime releaseDate)
		{
			var productLevel = parser.GetFeatures(LefConstants.Productlevel)
				.FirstOrDefault(x => x.Value == LefConstants.QwcProductLevel || x.Value == LefConstants.SenseProductLevel);

			if (productLevel != null)
			{
				if (FeatureIsOutsideDate(productLevel, releaseDate))
				{
					return true;
				}
			}

            var timeLimit = parser.GetFeature(LefConstants.Timelimit);
            if (timeLimit != null)
            {
                if (FeatureIsOutsideDate(timeLimit, DateTime.Today))
                {
                    return true;
                }
            }

            return false;
		}

	    /// <summary>
	    /// Any missing or unparseable bound is treated as open. For example, with only a valid
	    /// start date, any date on or after the start is inside. With both bounds invalid the
	    /// feature is never outside. Both bounds are inclusive because the comparisons are strict.
	    /// </summary>
	    private static bool FeatureIsOutsideDate(LefFeature feature, DateTime date)
	    {
	        DateTime endDate;
	        var endDateIsValid = DateTime.TryParse(feature.End, LefConstants.DateTimeFormat, System.Globalization.DateTimeStyles.None, out endDate);

	        DateTime startDate;
	        var startDateIsValid = DateTime.TryParse(feature.Start, LefConstants.DateTimeFormat, System.Globalization.DateTimeStyles.None, out startDate);

	        if (startDateIsValid && endDateIsValid)
	        {
	            return date < startDate || date > endDate;
	        }

	        if (startDateIsValid)
	        {
	            return date < startDate;
	        }

	        if (endDateIsValid)
	        {
	            return date > endDate;
	        }

            return false;
	    }

		internal static bool IsQwcProductLevel(ILefParser parser)
		{
			return parser.GetFeatures(LefConstants.Productlevel).Exists(f => f.Value == LefConstants.QwcProductLevel);
		}

		private static bool IsSenseProductLevel(ILefParser parser)
		{
			return parser.GetFeatures(LefConstants.Productlevel).Exists(f => f.Value == LefConstants.SenseProductLevel);
		}

		/// <summary>
		/// Splits on CRLF or LF and returns the first line that has exactly four ';'-separated
		/// parts and whose first part equals match exactly, case-sensitively. For example,
		/// "TAG;YES;start;end" matches "TAG", while "TAG;YES" is skipped for having two parts. When
		/// nothing matches, an empty LefLine is returned, whose Value is an empty string, so
		/// callers can call ToUpper without a null check.
		/// </summary>
		internal static LefLine GetLefLine(string lef, string match)
		{
			var lines = lef.Split(new [] { "\r\n", "\n" }, StringSplitOptions.None);
			foreach (var line in lines)
			{
				var lineParts = line.Split(';');
				if (lineParts.Length == 4 && match == lineParts[0])
				{
					return new LefLine(lineParts);
				}
			}

			return new LefLine();
		}

		/// <summary>
		/// All three tests must pass: the Sense product level, a web-connectors line whose value is
		/// YES in any letter case, and a subscription feature, if present, whose dates cover today.
		/// The order means the raw text is scanned only when the product level matches.
		/// </summary>
		internal static bool IsValidSenseLef(LefParser parser, string lef)
		{
			if (!IsSenseProductLevel(parser))
			{
				return false;
			}

			var webConnectorsLine = GetLefLine(lef, LefConstants.Webconnectors);
			if (webConnectorsLine.Value.ToUpper() != "YES")
			{
				return false;
			}
            
		    var subscriptionFeature = parser.GetFeature(LefConstants.Subscription);
            if (subscriptionFeature != null)
            {
                if (FeatureIsOutsideDate(subscriptionFeature, DateTime.Today))
                {
                    return false;
                }
            }

			return true;
		}

		/// <summary>
		/// Used on the stored LEF text for premium connectors, so it parses a fresh copy itself.
		/// Null, empty or unparseable text means not valid.
		/// </summary>
		internal static bool IsValidSenseLefForPremiumConnector(string lef)
		{
		    if (string.IsNullOrEmpty(lef))
		    {
                return false;
            }

			var parser = new LefParser();
			if (!parser.ParseLef(lef))
			{
				return false;
			}

			return IsValidSenseLef(parser, lef);
		}
	}
}
