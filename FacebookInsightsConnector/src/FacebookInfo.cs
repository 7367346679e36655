/*
 * Loads the insights metric table for a version from a tab-separated embedded resource and turns
 * its valid rows into metric records. Each record is tagged with a group taken from its name
 * prefix and a flag for a trailing star. The result is cached in a static list on the first call
 * and returned unchanged afterwards, regardless of the version passed later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using APIConnectorInterfaces;

static class Fb
{
    public const string INSIGHTS_DATETIMEMODIFIED_FORMAT_INSIGHTS = "yyyy-MM-dd";


}
public static class InsightsHelper
{
    public class InsightsMetric
    {
        internal string NameWithOrWithoutRealtimeStar;

        internal string Group;
        internal string Desc;
        internal string Periods;

        /// <summary>
        /// Strips every star, so "page_fans*" yields "page_fans".
        /// </summary>
        internal string MetricName
        {
            get { return NameWithOrWithoutRealtimeStar.Replace("*", ""); }
        }
        internal bool Realtime;

    }

    private static List<InsightsMetric> _list = null;

    private static IList<string[]> getTSVResource(string name)
    {
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
          .GetManifestResourceStream(name))
        {
            return APIConnectorInterfaces.DelimitedFileHelpers.ConvertStreamToEnumerableArrays(stream, "\t").ToList();
        }
    }


    /// <summary>
    /// Expects at least three columns. A row counts only when its first cell contains an underscore
    /// and its second and third cells are non-empty.
    /// </summary>
    private static bool isValidRow(string[] currentRow)
    {
        return currentRow[0].Contains("_") && !string.IsNullOrEmpty(currentRow[1]) && !string.IsNullOrEmpty(currentRow[2]);
    }

    public static List<InsightsMetric> GetInsightsTables(string version)
    {
        if (_list == null)
        {
            var tableRows = getTSVResource("FacebookInsightsConnector.InsightsResources.metrics." + version + ".txt");

            var list = new List<InsightsMetric>();

            foreach (var currentRow in tableRows)
            {
                //Make sure the number of non empty columns is maintained.
                if (isValidRow(currentRow))
                {
                    var name = currentRow[0];

                    if (name == "page_storytellers*"){
                        continue;
                    }
                    
                    var desc = currentRow[1];
                    var periods = currentRow[2];

                    var foundRealTimeMark = name.EndsWith("*");

                    // The text before the first underscore, title-cased, becomes the group, so
                    // "page_fans" falls in a group built from "page".
                    var groupToUse = name.Split('_')[0].EXT_ToTitleCase();

                    list.Add(new InsightsMetric()
                    {
                        NameWithOrWithoutRealtimeStar = name,
                        Realtime = foundRealTimeMark,
                        Desc = desc,
                        Periods = FBExtensions.EXT_RemoveCSVValues(periods),
                        Group = groupToUse
                    });
                }
            }

            _list = list;
        }

        return _list;
    }
}
