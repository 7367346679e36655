using System.Linq;

namespace Connector
{
	internal static class AdWordsHelpers
	{
		/// <summary>
		/// The report columns that the AdWords API gives as dates (yyyy-MM-dd): the day, week,
		/// month and quarter segments, by their XML attribute names.
		/// </summary>
		private static readonly string[] DATE_COLUMNS = { "day", "week", "month", "quarter" };

		public static bool IsDate(string tableName, string columnName)
			=> columnName != null && DATE_COLUMNS.Contains(columnName.ToLowerInvariant());
	}
}
