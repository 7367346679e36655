/*
 * Declares the selector list that processTimeLine uses for HomeTimeline, and a .NET custom date
 * pattern: abbreviated weekday and month, day, 24-hour time, the literal text +0000, then a
 * four-digit year.
 */
using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        /*

        ░█░█░█▀█░█▄█░█▀▀
        ░█▀█░█░█░█░█░█▀▀
        ░▀░▀░▀▀▀░▀░▀░▀▀▀

        ░▀█▀░▀█▀░█▄█░█▀▀░█░░░▀█▀░█▀█░█▀▀
        ░░█░░░█░░█░█░█▀▀░█░░░░█░░█░█░█▀▀
        ░░▀░░▀▀▀░▀░▀░▀▀▀░▀▀▀░▀▀▀░▀░▀░▀▀▀

        */

        private static readonly List<Selector>
            SELS_HomeTimeline = new List<Selector>();
        const string DateTimeFormat = "ddd MMM dd HH:mm:ss +0000 yyyy";
    }
}
