using System;
using System.IO;
using Nancy;

namespace APIConnectorWeb.Nancy
{
    /// <summary>
    /// The web root the views and static files are read from: the folder "Web" beside the program.
    /// </summary>
    public class CustomRootPathProvider : IRootPathProvider
    {
        public static readonly string WebFileRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web");

        public string GetRootPath()
        {
            return WebFileRoot;
        }
    }
}
