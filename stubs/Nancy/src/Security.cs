// Stands in for Nancy 1.x (Nancy.Security: user identity, claims, authentication checks); not the real library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nancy.Security
{
    /// <summary>A signed-in user: a name and string claims (roles).</summary>
    public interface IUserIdentity
    {
        /// <summary>User name.</summary>
        string UserName { get; }

        /// <summary>Claims held, e.g. "Admin".</summary>
        IEnumerable<string> Claims { get; }
    }

    /// <summary>Claim checks on a user.</summary>
    public static class UserIdentityExtensions
    {
        /// <summary>True when the user is not null and holds the claim (exact text).</summary>
        public static bool HasClaim(this IUserIdentity user, string claim) =>
            user?.Claims != null && user.Claims.Contains(claim);

        /// <summary>True when the user is not null and has a non-empty name.</summary>
        internal static bool IsAuthenticated(this IUserIdentity user) =>
            user != null && !string.IsNullOrEmpty(user.UserName);
    }

    /// <summary>Authentication and claim checks for modules.</summary>
    public static class ModuleSecurity
    {
        /// <summary>Every route of the module answers 401 unless a user is signed in.</summary>
        public static void RequiresAuthentication(this NancyModule module)
        {
            module.Before.AddItemToStartOfPipeline(ctx =>
                ctx.CurrentUser.IsAuthenticated() ? null : (Response)HttpStatusCode.Unauthorized);
        }

        /// <summary>
        /// Requires a signed-in user holding every claim: 401 without a user, 403 without a claim.
        /// Called in a module's constructor it guards every route; called inside a route it checks at
        /// once and throws RouteExecutionEarlyExitException when the check fails.
        /// </summary>
        public static void RequiresClaims(this NancyModule module, params string[] claims)
        {
            Func<NancyContext, Response> check = ctx =>
                !ctx.CurrentUser.IsAuthenticated() ? (Response)HttpStatusCode.Unauthorized
                : claims.All(ctx.CurrentUser.HasClaim) ? null
                : (Response)HttpStatusCode.Forbidden;

            if (!module.ExecutingRoute)
            {
                module.Before.AddItemToEndOfPipeline(check);
                return;
            }
            var response = check(module.Context);
            if (response != null)
                throw new RouteExecutionEarlyExitException(response,
                    "Requires the claims: " + string.Join(", ", claims));
        }
    }
}

namespace Nancy
{
    /// <summary>
    /// Thrown inside a route to end the request with a given response (e.g. a missing claim).
    /// When not caught by the route, the response is sent.
    /// </summary>
    public class RouteExecutionEarlyExitException : Exception
    {
        /// <summary>Creates the exception.</summary>
        public RouteExecutionEarlyExitException(Response response, string reason)
            : base(reason)
        {
            Response = response;
        }

        /// <summary>The response to send.</summary>
        public Response Response { get; }
    }
}
