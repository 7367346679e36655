/*
 * Extension helpers that format dates for insights requests and that split, trim and filter
 * comma-separated value lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using APIConnectorInterfaces;


public static class FBExtensions
{

    public static string EXT_FBDate(this System.DateTime dt)
    {
        return dt.EXT_ToStringInvariant(Fb.INSIGHTS_DATETIMEMODIFIED_FORMAT_INSIGHTS);
    }

    /// <summary>
    /// Values are matched exactly after trimming and rejoined with commas and no spaces. So "day,
    /// week, count" with "count" gives "day,week", and with no values to remove the list is only
    /// normalized.
    /// </summary>
    public static string EXT_RemoveCSVValues(this string x, params string[] valsToRemove)
    {
        var parts = x.EXT_SplitCSVAndTrim();

        var list = new List<string>();

        foreach (var s in parts)
        {
            if (!valsToRemove.Contains(s))
            {
                list.Add(s);
            }
        }

        return string.Join(",", list);
    }

    static readonly char[] COMMA = new char[] { ',' };

    public static IEnumerable<string> EXT_SplitCSVAndTrim(this string str)
    {
        return str.Split(COMMA, StringSplitOptions.RemoveEmptyEntries).ToList().Select(a => a.Trim());
    }
}
