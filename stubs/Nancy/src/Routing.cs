// Stands in for Nancy 1.x (route matching); not the real library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nancy
{
    /// <summary>
    /// Every module's routes. A route matches when the method and the number of path segments agree and
    /// each literal segment equals the request's (ignoring case); {name} segments capture. Empty
    /// segments are ignored, so "web/x", "/web/x" and "/web/x/" are one path. Among matches, the route
    /// with a literal at the first position where they differ wins, then the earlier registered.
    /// </summary>
    internal class RouteTable
    {
        private readonly List<Entry> _entries = new List<Entry>();

        internal class Entry
        {
            public Type Module;
            public string Method;
            public string Path;
            public string[] Segments;
        }

        internal class Match
        {
            public Entry Entry;
            public DynamicDictionary Captures;
        }

        public void Add(Type module, string method, string path)
        {
            _entries.Add(new Entry { Module = module, Method = method, Path = path, Segments = Split(path) });
        }

        public Match Find(string method, string path)
        {
            if (method == "HEAD")
                method = "GET";
            var segments = Split(path).Select(Decode).ToArray();
            Entry best = null;
            foreach (var e in _entries)
            {
                if (e.Method != method || e.Segments.Length != segments.Length)
                    continue;
                bool ok = true;
                for (int i = 0; i < segments.Length && ok; i++)
                    ok = IsCapture(e.Segments[i]) || string.Equals(e.Segments[i], segments[i], StringComparison.OrdinalIgnoreCase);
                if (ok && (best == null || Beats(e, best)))
                    best = e;
            }
            if (best == null)
                return null;
            var captures = new DynamicDictionary();
            for (int i = 0; i < segments.Length; i++)
                if (IsCapture(best.Segments[i]))
                    captures.Add(best.Segments[i].Substring(1, best.Segments[i].Length - 2), segments[i]);
            return new Match { Entry = best, Captures = captures };
        }

        private static bool Beats(Entry candidate, Entry best)
        {
            for (int i = 0; i < candidate.Segments.Length; i++)
            {
                bool a = IsCapture(candidate.Segments[i]), b = IsCapture(best.Segments[i]);
                if (a != b)
                    return !a;
            }
            return false;
        }

        private static bool IsCapture(string segment) => segment.Length > 2 && segment[0] == '{' && segment[segment.Length - 1] == '}';

        private static string[] Split(string path) => (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        private static string Decode(string segment)
        {
            try { return Uri.UnescapeDataString(segment); }
            catch (UriFormatException) { return segment; }
        }
    }
}
