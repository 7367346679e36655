/*
 * Log file entry: name, size as a 64-bit number and last-write time as text.
 */
using System;

namespace APIConnectorWeb.ApiTypes
{
    public class API_LogFile
    {
        public string Name { get; set; }
        public Int64 Size { get; set; }
        public string LastWritten { get; set; }
    }
}
