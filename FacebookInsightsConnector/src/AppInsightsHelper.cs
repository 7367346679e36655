/*
 * Reads tab-separated tables embedded in the assembly and turns them into lists of app insights
 * breakdowns and metrics. It also builds the breakdown query string for a request. Both loaders
 * share one private reader, which opens a manifest resource by a name built from the version and
 * parses its rows into column-name-keyed collections. The metric list is cached in a static field
 * on its first call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using APIConnectorInterfaces.Helpers;
using System.Collections.Specialized;
using APIConnectorInterfaces;

public class AppInsightsHelper
{
    /// <summary>
    /// Numbers each comma-separated value in order, so "age, country" becomes
    /// breakdowns[0]=age&amp;breakdowns[1]=country, with key and value each passed through
    /// Web.UrlEncode. Whitespace-only input yields an empty string.
    /// </summary>
    public static string ConvertCSVOfBreakDownsToUrlParams(string csvBreakDowns)
    {
        if (string.IsNullOrEmpty(csvBreakDowns.Trim()))
        {
            return "";
        }

        var parts = csvBreakDowns.EXT_SplitCSVAndTrim();

        var list = new List<string>();

        var i = 0;

        foreach (var p in parts)
        {
            list.Add(Web.UrlEncode("breakdowns[" + (i++).ToString() + "]") + "=" + Web.UrlEncode(p));
        }

        return string.Join("&", list.ToArray());
    }

    private static IList<NameValueCollection> getTSVResource(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly()
          .GetManifestResourceStream(name))
        {
            return DelimitedFileHelpers.ConvertStreamToEnumerableNVCs(stream, "\t").ToList();
        }
    }


    public List<Breakdown> GetBreakdownsFromEmbeddedResources(string version)
    {
        return getTSVResource("FacebookInsightsConnector.AppInsightsResources.breakdowns." + version + ".txt").Select(nc =>
        {
            return new AppInsightsHelper.Breakdown()
            {
                BreakdownType = nc["Breakdown Type"],
                Desc = nc["Description"]
            };
        }).ToList();
    }

    private static List<AppInsightsMetric> _list = null;

    /// <summary>
    /// The first call fills the cache, so later calls return that same list whatever version they
    /// pass. Periods drop "count" and "range", and rows named app_event are left out.
    /// </summary>
    public static List<AppInsightsMetric> GetMetricsFromEmbeddedResource(string version)
    {
        if (_list == null)
        {
            _list = getTSVResource("FacebookInsightsConnector.AppInsightsResources.metrics." + version + ".txt").Select(a => new AppInsightsMetric()
            {
                Metric = a["Name"],
                Desc = a["Description"],
                Periods = FBExtensions.EXT_RemoveCSVValues(a["Values For Period"], "count", "range")
            }).Where(a => a.Metric != "app_event").ToList();
        }

        return _list;
    }

    public class AppInsightsMetric
    {
        internal string Metric;
        internal string Desc;
        internal string Periods;
    }

    public class Breakdown
    {
        internal string BreakdownType;
        internal string Desc;
    }
}
