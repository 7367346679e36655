using APIConnectorInterfaces;
using APIConnectorWeb.Services.Deploy;
using Nancy;
using System;

namespace APIConnectorWeb.Nancy.Modules
{
    /// <summary>
    /// Abstract class for shared logic supporting from implementations of WebAPIModules.
    /// </summary>
    /// <remarks>Note: use of the NancyMOdule class means that the RouteAttribute will apply  a route to every method with it.
    /// see https://github.com/NancyFx/Nancy/wiki/Attribute-based-routing </remarks>
    public abstract class WebAPIModuleBase : NancyModule
    {
        /// <summary>
        /// Theme taken from the deployment settings.
        /// </summary>
        protected readonly string _theme;

        /// <summary>
        /// Module class constructor.
        /// </summary>
        protected WebAPIModuleBase(Deploy deploy)
        {
            // The theme is read once at construction, so later changes to the deployment settings
            // do not reach an existing module instance.
            _theme = deploy.Theme;
        }

        #region Cache Helpers

        //For more options and ways to override, see:
        // https://stackoverflow.com/questions/16759310/how-to-set-http-response-header-on-all-routes-within-a-nancy-module/16760436#16760436

        /// <summary>
        /// Marks provided response as not to be cached.
        /// </summary>
        /// <param name="r">The Response to be set for non-cachable</param>
        /// <returns>Modified Response</returns>
        protected Response dontCache(Response r) => cacheForSeconds(r, 0);

        /// <summary>
        /// Input Response is given the required headers to mark it as non-cachable all zero or negative seconds, Or cachable if value whihc is +ve is provided.
        /// </summary>
        /// <remarks>See: https://stackoverflow.com/questions/3380007/how-to-prevent-http-caching</remarks>
        /// <param name="r">Response to add not-cache and revalidate headers to.</param>
        /// <param name="seconds">Number of seconds to set the cache revalidation period to.</param>
        /// <returns>The modified or filtered Response object.</returns>
        protected Response cacheForSeconds(Response r, int seconds)
        {
            // Zero and negative values both fall to the no-cache branch, so dontCache relies on
            // passing 0. For example, 300 gives "max-age=300, private", which only lets the
            // browser keep the copy, not shared caches.
            if (seconds > 0)
                return r.WithHeader("Cache-Control", "max-age=" + seconds + ", private");

            else
                return r.WithHeader("Cache-Control", "no-cache, no-store, must-revalidate")
                            .WithHeader("Pragma", "no-cache")
                            .WithHeader("Expires", "0");
        }
        #endregion
    }
}
