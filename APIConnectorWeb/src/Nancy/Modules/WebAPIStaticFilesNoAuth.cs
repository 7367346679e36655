/*
 * Serves static web assets from the configured web file root without authentication. Fixed routes,
 * and paths up to three subdirectories deep, are mapped onto getStaticFile. Each handler supplies
 * a directory and a file name. getStaticFile joins them to the root and returns 404 for paths that
 * resolve outside it or don't exist. Known extensions are streamed with a mapped MIME type, .html
 * goes through the view engine, and anything else gets 415. An after-pipeline hook adds a one-hour
 * private Cache-Control header to this module's responses.
 */
using Nancy;
using System;
using System.Collections.Generic;
using System.IO;
using APIConnectorWeb.Services.Deploy;
using Nancy.Authentication.Forms;
using APIConnectorInterfaces.Interfaces.Connector_Services;

namespace APIConnectorWeb.Nancy.Modules
{
    public class WebAPIStaticFilesNoAuth : WebAPIModuleBase
    {
        private readonly ILogger _globalLogger;
        public WebAPIStaticFilesNoAuth(ILogger logger, Deploy deploy) : base(deploy)
        {
            _globalLogger = logger;

            // This runs after a route has produced its response, so 404 and 415 responses also get
            // the cache header.
            this.After.AddItemToEndOfPipeline(addCacheHeaders);

            Get["/robots.txt"] = x => getStaticFile("", "robots.txt");

            Get["web/probe"] = x => this.Response.AsText("OK");

            Get["/"] = x => this.Response.AsRedirect("/web");

            // The theme segment is joined with the platform separator, so
            // /web/themes/dark/site.css resolves to the root's themes/dark/site.css.
            Get["/web/themes/{theme}/{file}"] = x => getStaticFile("themes" + Path.DirectorySeparatorChar + x.theme, x.file);

            Get["/web/{file}"] = x => getStaticFile("", x.file);
            Get["/images/{file}"] = x => getStaticFile("react/images", x.file);
            Get["main.bundle.js"] = x => getStaticFile("react", "main.bundle.js");
            Get["eula.bundle.js"] = x => getStaticFile("react", "eula.bundle.js");

            Get["/web/{subDir}/{file}"] = x => getStaticFile(x.subDir, x.file);
            Get["/web/{subDir1}/{subDir2}/{file}"] = x => getStaticFile(x.subDir1 + Path.DirectorySeparatorChar + x.subDir2, x.file);
            Get["/web/{subDir1}/{subDir2}/{subDir3}/{file}"] = x => getStaticFile(x.subDir1 + Path.DirectorySeparatorChar + x.subDir2 + Path.DirectorySeparatorChar + x.subDir3, x.file);
            // Requests four subdirectories deep land here and get 404 without touching the disk;
            // deeper paths match none of this module's routes.
            Get["/web/{subDir1}/{subDir2}/{subDir3}/{subDir4}/{file}"] = x =>
            {
                _globalLogger.Trace(this, "Reached limit of Nancy routes!");
                return new Response { StatusCode = HttpStatusCode.NotFound };
            };

            Get["/oauth_redirect/test_redirect"] = x => View["oauth_redirect/redirect.htm"];
            Get["/oauth_redirect/test_redirect_v2"] = x => View["oauth_redirect/v2.htm"];
            // The fixed prefix uses '/', which Path.GetFullPath accepts as a separator on both
            // Windows and Unix.
            Get["/oauth_redirect/{subDir}/{file}"] = x => getStaticFile("oauth_redirect/" + x.subDir, x.file);
            Get["/oauth_redirect/{subDir1}/{subDir2}/{file}"] = x => getStaticFile("oauth_redirect/" + x.subDir1 + Path.DirectorySeparatorChar + x.subDir2, x.file);
            Get["/oauth_redirect/{subDir1}/{subDir2}/{subDir3}/{file}"] = x => getStaticFile("oauth_redirect/" + x.subDir1 + Path.DirectorySeparatorChar + x.subDir2 + Path.DirectorySeparatorChar + x.subDir3, x.file);
        }

        private void addCacheHeaders(NancyContext context)
        {
            var headers = context.Response.Headers;
            // This is 3600 seconds, so the no-store branch is not reached while this value is
            // positive.
            int cacheHeader = 1 * 60 * 60; // 1 hr
            if (cacheHeader > 0)
            {
                headers["Cache-Control"] = $"max-age={cacheHeader}, private";
            }
            else
            {
                headers["Cache-Control"] = "no-store";
            }
        }

        /// <summary>
        /// Keys carry the leading dot to match FileInfo.Extension. The default comparer is
        /// case-sensitive, so ".PNG" misses here and falls through to the 415 response.
        /// </summary>
        private static readonly IDictionary<string, string> EXT_2_MIME = new Dictionary<string, string>() {
                { ".png", "image/png" },
                { ".gif", "image/gif" },
                { ".ico", "image/x-icon" },
                { ".swf", "application/x-shockwave-flash" },
                { ".eot", "application/vnd.ms-fontobject" },
                { ".woff", "font/opentype" },
                { ".woff2", "font/opentype" },
                { ".svg", "image/svg+xml" },
                { ".ttf", "application/octet-stream" },
                { ".css", "text/css" },
                { ".txt", "text/plain" },
                { ".js", "application/javascript" },
                { ".map", "application/javascript" },
                { ".ts", "application/x-typescript" }
        };

        private object getStaticFile(String dir, String fileName)
        {
            // Both parts come straight from URL segments, so the containment check below must run
            // before any file access.
            String fullPath = Path.Combine(CustomRootPathProvider.WebFileRoot, dir, fileName);
            // Paths escaping the root get the same 404 and log line as a missing file.
            if (!isUnderWebRoot(fullPath))
            {
                _globalLogger.Trace(this, string.Format("File '{0}' not found!", fullPath));
                return new Response { StatusCode = HttpStatusCode.NotFound };
            }
            if (!new FileInfo(fullPath).Exists)
            {
                _globalLogger.Trace(this, string.Format("File '{0}' not found!", fullPath));
                return new Response { StatusCode = HttpStatusCode.NotFound };
            }

            String ext = new FileInfo(fullPath).Extension;
            if (EXT_2_MIME.ContainsKey(ext))
            {
                return Response.FromStream(MiscHelpers.WebEditionHelpers.ReadFileAsStream(fullPath), EXT_2_MIME[ext]);
            }
            else if (ext == ".html")
            {
                // The view engine takes a '/'-separated path relative to its root, so
                // "themes\dark" and "index.html" become "themes/dark/index.html".
                String page = Path.Combine(dir, fileName).Replace("\\", "/");
                return View[page];
            }

            // The request context, extension and resolved path are attached so the warning can be
            // traced back to the request.
            var additionalInfo = AdditionalInfoBuilder.FromContext(Context)
                .Add("extension", ext)
                .Add("file", fullPath);

            _globalLogger.Warn(this, "Unsupported file extentension requested", additionalInfo);
            return new Response { StatusCode = HttpStatusCode.UnsupportedMediaType, ReasonPhrase = "Unsupported file extension " + ext };
        }

        private static bool isUnderWebRoot(String fullPath)
        {
            String root = CustomRootPathProvider.WebFileRoot;
            // An empty root falls back to the current directory, resolved to an absolute path like
            // the target.
            String basePath = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator stops a sibling such as "/srv/web2/x" from passing the
                // prefix test against "/srv/web".
                basePath += Path.DirectorySeparatorChar;
            }
            String target = Path.GetFullPath(fullPath);
            // The comparison ignores case, so a target that differs from the root only in letter
            // case is accepted.
            return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
