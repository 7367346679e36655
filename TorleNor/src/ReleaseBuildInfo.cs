/*
 * Holds a fixed build date, parsed with the invariant culture.
 */
using System;
using System.Globalization;

namespace TorleNor
{
    static class ReleaseBuildInfo
    {
        internal static readonly DateTime BuildDate = DateTime.ParseExact("2020-09-11", "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
