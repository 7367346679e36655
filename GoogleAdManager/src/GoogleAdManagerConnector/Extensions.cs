/*
 * Formats PQL date and date-time values as day/month/year strings, with date-times adding
 * hour:minute:second and the time zone ID in brackets; null input returns null.
 */
namespace GoogleAdManagerConnector
{
	public static class Extensions
	{
		public static string EXT_AsQwcString(this global::GoogleAdManagerConnector.DFP_201902_PQLEx.Date d)
		{
			if (d == null)
			{
				return null;
			}
			// No zero padding, so day 5, month 3, year 2019 gives "5/3/2019".
			return d.day + "/" + d.month + "/" + d.year;
		}

		public static string EXT_AsQwcString(this global::GoogleAdManagerConnector.DFP_201902_PQLEx.DateTime d)
		{
			if (d == null)
			{
				return null;
			}
			// A null date calls the extension with null, which returns null, and concatenation
			// turns that into an empty string, so the result starts with " - ".
			return d.date.EXT_AsQwcString() + " - " + d.hour + ":" + d.minute + ":" + d.second + " (" + d.timeZoneID + ")";
		}
	}
}
