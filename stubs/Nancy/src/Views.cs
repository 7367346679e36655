// Stands in for Nancy 1.x (views returned by View[…]); not the real library.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Nancy.Responses.Negotiation
{
    /// <summary>
    /// A view to render: an .html/.htm file under the web root whose @Model.X (or @Model.X.Y)
    /// placeholders are replaced by the model's HTML-encoded property or field values.
    /// It is a Response; the host renders it (NotFound when the file is missing) before sending.
    /// </summary>
    public class Negotiator : Response
    {
        private static readonly Regex Placeholder = new Regex(@"@Model((?:\.[A-Za-z_][A-Za-z0-9_]*)+)");
        private bool _rendered;

        /// <summary>Names the view (path relative to the web root; ".html" or ".htm" may be left off).</summary>
        public Negotiator(string viewName, object model)
        {
            ViewName = viewName;
            Model = model;
        }

        /// <summary>View file name relative to the web root.</summary>
        public string ViewName { get; }

        /// <summary>Model for the placeholders, or null.</summary>
        public object Model { get; }

        /// <summary>Reads the view file under rootPath and sets the body; only the first call does anything.</summary>
        public void Render(string rootPath)
        {
            if (_rendered)
                return;
            _rendered = true;
            string file = Locate(rootPath ?? "");
            if (file == null)
            {
                StatusCode = HttpStatusCode.NotFound;
                ContentType = "text/plain; charset=utf-8";
                Contents = TextWriter("View '" + ViewName + "' not found.");
                return;
            }
            string html = Placeholder.Replace(File.ReadAllText(file), m => Lookup(Model, m.Groups[1].Value));
            ContentType = "text/html; charset=utf-8";
            Contents = TextWriter(html);
        }

        private string Locate(string rootPath)
        {
            string root = Path.GetFullPath(rootPath.Length == 0 ? "." : rootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string name = (ViewName ?? "").Replace('\\', '/').TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            foreach (var candidate in new[] { name, name + ".html", name + ".htm" })
            {
                string full = Path.GetFullPath(Path.Combine(root, candidate));
                if (full.StartsWith(root, StringComparison.Ordinal) && File.Exists(full))
                    return full;
            }
            return null;
        }

        private static string Lookup(object model, string path)
        {
            object value = model;
            foreach (var name in path.TrimStart('.').Split('.'))
            {
                if (value == null)
                    break;
                var type = value.GetType();
                var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                var field = property == null ? type.GetField(name, BindingFlags.Public | BindingFlags.Instance) : null;
                value = property != null ? property.GetValue(value) : field?.GetValue(value);
            }
            if (value is bool b)
                return b ? "true" : "false";
            return WebUtility.HtmlEncode(value?.ToString() ?? "");
        }
    }
}
