using APIConnectorInterfaces.Tables_and_Data.Sels;
using System.Collections.Generic;

namespace TwitterConnector
{
    partial class TwitterConnector
    {
        /*

        ░█▀▄░█▀▀░▀█▀░█░█░█▀▀░█▀▀░▀█▀░█▀▀
        ░█▀▄░█▀▀░░█░░█▄█░█▀▀░█▀▀░░█░░▀▀█
        ░▀░▀░▀▀▀░░▀░░▀░▀░▀▀▀░▀▀▀░░▀░░▀▀▀

        ░█▀█░█▀▀
        ░█░█░█▀▀
        ░▀▀▀░▀▀▀

        ░█▄█░█▀▀
        ░█░█░█▀▀
        ░▀░▀░▀▀▀

        */


        private static readonly List<Selector>
            SELS_RetweetsOfMe = new List<Selector>();

    }
}
