using System;
using System.IO;
using APIConnectorInterfaces.Exceptions;

namespace APIConnectorWeb.MiscHelpers
{
    public static class Changelogs
    {
        /// <summary>
        /// The text of the resource named fileName embedded beside type (in type's assembly, under
        /// type's namespace). When it is missing, throws if throwIfMissing, else gives "".
        /// </summary>
        public static string GetChangeLog(Type type, string fileName, bool throwIfMissing)
        {
            var resourceName = type.Namespace + "." + fileName;
            using (var stream = type.Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    if (throwIfMissing)
                        throw new QwcException($"Change log '{resourceName}' not found.");
                    return "";
                }
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
    }
}
