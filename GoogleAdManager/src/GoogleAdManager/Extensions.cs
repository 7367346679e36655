using System.Linq;

namespace GoogleAdManager
{
	public static class Extensions
	{
		public static string EXT_AsQwcString(this DFP_202008_PQLEx.Date d)
		{
			if (d == null)
			{
				return null;
			}
			// Fields are joined without padding, e.g. day 3, month 7, year 2020 gives "3/7/2020".
			return d.day + "/" + d.month + "/" + d.year;
		}

		public static string EXT_AsQwcString(this DFP_202008_PQLEx.DateTime d)
		{
			if (d == null)
			{
				return null;
			}
			return d.date.EXT_AsQwcString() + " - " + d.hour + ":" + d.minute + ":" + d.second + " (" + d.timeZoneId + ")";
		}

		/// <summary>A comma separated list of ids, e.g. "12, 34" gives [12, 34].</summary>
		public static long[] EXT_FromCSV(this string csv)
			=> csv.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).Select(long.Parse).ToArray();
	}
}
