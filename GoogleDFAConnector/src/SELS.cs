/*
 * Lists the columns taken from each report item in the Reports table, each read by its path within
 * that item.
 */
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

namespace GoogleDFAConnector
{
	internal class SELS
	{
		/// <summary>
		/// Nested schedule and delivery fields become prefixed columns, so schedule/active becomes
		/// schedule_active, while a plain name reads the child element of that name.
		/// </summary>
		internal static readonly IList<Selector> REPORTS = new List<Selector>()
		{
			new SelectorXPath("id"),
			new SelectorXPath("name"),
			new SelectorXPath("fileName"),
			new SelectorXPath("ownerProfileId"),
			new SelectorXPath("accountId"),
			new SelectorXPath("subAccountId"),
			new SelectorXPath("lastModifiedTime"),
			new SelectorXPath("format"),
			new SelectorXPath("type"),
			new SelectorXPath("schedule_active", "schedule/active"),
			new SelectorXPath("schedule_repeats", "schedule/repeats"),
			new SelectorXPath("schedule_every", "schedule/every"),
			new SelectorXPath("schedule_startDate", "schedule/startDate"),
			new SelectorXPath("schedule_expirationDate", "schedule/expirationDate"),
			new SelectorXPath("delivery_emailOwner", "delivery/emailOwner")
		};
	}
}
