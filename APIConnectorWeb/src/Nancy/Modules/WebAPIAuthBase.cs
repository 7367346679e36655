using APIConnectorInterfaces;
using APIConnectorInterfaces.HTTP_and_Authorisation;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using APIConnectorWeb;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Nancy;
using APIConnectorWeb.Nancy.Modules.Custom_Responses;
using APIConnectorWeb.Nancy.PageModel;
using APIConnectorWeb.Nancy.Users;
using APIConnectorWeb.Services.Deploy;
using Common;
using Nancy;
using Nancy.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace APIConnectorWeb.Nancy.Modules
{
    /// <summary>
    /// Abstract class for shared logic supporting from implementations of WebAPIModules.
    /// </summary>
    /// <remarks>Note: use of the NancyMOdule class means that the RouteAttribute will apply  a route to every method with it.
    /// see https://github.com/NancyFx/Nancy/wiki/Attribute-based-routing </remarks>
    public abstract class WebAPIAuthBase : WebAPIModuleBase
    {
        private readonly IUserManager _userManager;                     //Pointer object to multi-UserManager.

        /// <summary>
        /// Func accepting a newly created nancy context for WebPageModels and returning a WebPageModel.
        /// </summary>
        protected readonly Func<NancyContext, WebPageModel> getModelFunc;       //Factory for PageModel
        private readonly UsersObjectManager _usersObjectManager;              //source of users logger and other user specific objects.

        //From: https://github.com/NancyFx/Nancy/blob/master/src/Nancy/Responses/NoCache.cs
        //From: https://github.com/NancyFx/Nancy/blob/master/src/Nancy/BootstrapperBase.cs 
        private static void AddNoStoreCacheheaderIfEmpty(NancyContext context)
        {
            // This runs after the route, so headers set by cacheForSeconds or dontCache are kept
            // and no-store only fills the gap.
            IDictionary<string, string> headers = context.Response.Headers;

            if (!headers.ContainsKey("Cache-Control"))
            {
                headers["Cache-Control"] = "no-store";
            }
        }

        /// <summary>
        /// Module class constructor.
        /// </summary>
        protected WebAPIAuthBase(Deploy deploy, IUserManager userManager, UsersObjectManager userObjectMgr) : base(deploy)
        {
            //Hook routing and responses into the base api pipeline //... making sure the no cache headers are 
            //https://stackoverflow.com/questions/16759310/how-to-set-http-response-header-on-all-routes-within-a-nancy-module
            //For API's provide a common error response for missing content headers.
            Before.AddItemToStartOfPipeline((ctx, cancellationToken) =>
            {
                // Returning null from a Before hook lets the request continue to its route; any
                // non-null response ends it here.
                Response response = null;

                // Only write methods are checked; GET, HEAD and other methods pass with no
                // content-type test. The comparison ignores case.
                if ((ctx.Request.Method.EXT_AreSameLetters("POST", true) != true) &&
                    (ctx.Request.Method.EXT_AreSameLetters("PUT", true) != true) &&
                    (ctx.Request.Method.EXT_AreSameLetters("DELETE", true) != true) &&
                    (ctx.Request.Method.EXT_AreSameLetters("PATCH", true) != true))
                {
                    //Correct response.
                }
                else
                {
                    // Only the media type before any parameter must match, so a value such as
                    // "application/json; charset=utf-8" is accepted; a DELETE with no content type passes.
                    string mediaType = (Convert.ToString(ctx.Request.Headers.ContentType) ?? string.Empty).Split(';')[0].Trim();
                    bool isBodylessDelete = (ctx.Request.Method.EXT_AreSameLetters("DELETE", true) == true) && (mediaType.Length == 0);
                    if (!isBodylessDelete && mediaType.EXT_AreSameLetters("application/json", true) != true)
                    {
                        response = new ApiErrorResponse("Wrong content-type set for API operation.",
                            "application/json expected",
                            "Wrong content-type set for API operation.")
                        {
                            StatusCode = HttpStatusCode.UnsupportedMediaType
                        };
                    }
                }

                return System.Threading.Tasks.Task.FromResult(response);
            });
            // Added to the end so it runs after any other After hooks that may set their own
            // Cache-Control.
            After.AddItemToEndOfPipeline(AddNoStoreCacheheaderIfEmpty);

            //Add Authentication hooks.
            this.RequiresAuthentication();

            //Any request for this end point requires Authentication.
            this._userManager = userManager;
            // These are assigned after RequiresAuthentication, but the hooks only run per request,
            // so the fields are set before any route uses them.
            this._usersObjectManager = userObjectMgr;

            //Factory method for the standard page model.
            getModelFunc = (nancyContext) => 
                new WebPageModel()
                {
                    Theme = deploy.Theme,
                    User = (NancyUser)Context.CurrentUser,
                    ShowLogout = deploy.Auth.Type == eAuthType.FormsAuthentication,
                    IsAdmin = nancyContext.CurrentUser.HasClaim("Admin")
                };
        }

        /// <summary>
        /// The logger for the current user.
        /// </summary>
        protected ILogger UserSpecificLogger
        {
            // Each read looks up the user and then the logger again; nothing is held between
            // calls.
            get 
            {
                return _usersObjectManager.GetUsersLogger(CurrentUserId);
            }
        }

        /// <summary>
        /// The QWC User object for the logged in user.
        /// From database or cached in memory.
        /// </summary>
        protected IUser CurrentUser
        {
            // Throws if no user is signed in, since Context.CurrentUser is dereferenced directly;
            // authentication is required so routes should always have one.
            get 
            {
                //The Nancy user has the username, we can use this to get user using the _userManager.
                //We don't want to cache as the user might have been logged out form a different Nancy worker thread during which the user.
                //object might have been freed.
                return _userManager.GetUserFromName(Context.CurrentUser.UserName);
            }
        }

        /// <summary>
        /// Return the logined in user's guid.
        /// Throws if no user is logged in.
        /// </summary>
        protected string CurrentUserId
        {
            get 
            {
                return CurrentUser.Guid;
            }
        }

        //This routine is shared about webapimodules, and user and plugin modules.
        /// <summary>
        /// Common exception details builder.
        /// Usefull when an error needs to be returned in JSON format with suitable headers for interoperablility.
        /// </summary>
        /// <remarks>
        /// Use the pluginModule to pass this to plugins to enable simple text in and json exception out, available to plugins for error handling.
        /// </remarks>
        /// <param name="ex">The Exception causing this event.</param>
        /// <param name="userMessage">Custom user message to add.</param>
        /// <param name="ctx">Nancy's NancyContext.</param>
        /// <param name="alreadyLogged">Logging is skipped if alreadyLogged parameter is passed a true..</param>
        /// <returns>A ApiErrorResponse.</returns>
        protected Response HandleException(Exception ex, string userMessage, NancyContext ctx, bool alreadyLogged = false)
        {
            if (!alreadyLogged)
            {
                // Logging goes through the current user's logger, so this also needs a signed-in
                // user; if the user lookup throws here, the original exception is not turned into
                // a response.
                UserSpecificLogger.Error(this, ex, userMessage, AdditionalInfoBuilder.FromContext(ctx));
            }

            string errorMessage, additionalUserMessage;

            errorMessage = ex.Message;
            // Both messages start as the exception text; the switch below only replaces the extra
            // user message, so the raw message still reaches the client as the error message.
            additionalUserMessage = ex.Message;

            //Only certain exceptions have base class, dealing with CRUD operations on files and folders.
            //that may need to show different user messages. 
            switch (ex)
            {
                // Case order matters: FileNotFoundException, DirectoryNotFoundException and
                // PathTooLongException derive from IOException, so they must come before the
                // IOException case to keep their own messages.
                case UnauthorizedAccessException _:
                    additionalUserMessage = "Unauthorized Access (See log file for details).";
                    break;
                case FileNotFoundException _:
                    additionalUserMessage = "Access file and folder error (See log file for details.";
                    break;
                case DirectoryNotFoundException _:
                    additionalUserMessage = "Access file and folder error  (See log file for details).";
                    break;
                case PathTooLongException _:
                    additionalUserMessage = "Path was to long (See log file for details).";
                    break;
                case IOException _:
                    additionalUserMessage = "Access file and folder error (See log file for details).";
                    break;
                case SecurityException _:
                    additionalUserMessage = "Access file and folder error (See log file for details).";
                    break;
            }

            // A web exception found in the exception is appended after any file message, for
            // example "Unauthorized Access (See log file for details)., " followed by its summary.
            if (WebExceptionDetails.FindAndParseWebException(ex) is WebExceptionDetails webEx)
            {
                string webExceptionString = webEx.GetAsSummaryString(", ", false);
                additionalUserMessage += ", " + webExceptionString;
            }

            // Error responses are always marked non-cachable so a failure is never served again
            // from a cache.
            var response = new ApiErrorResponse(errorMessage,
                additionalUserMessage,
                userMessage
                );
            // A refused claim keeps its status (403) rather than 500.
            if (ex is RouteExecutionEarlyExitException earlyExit)
                response.StatusCode = earlyExit.Response.StatusCode;
            return dontCache(response);
        }
    }
}
