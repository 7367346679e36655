using System;
using System.Collections.Generic;
using Nancy.Security;

namespace APIConnectorWeb.Nancy.Users
{
    /// <summary>
    /// The signed-in user Nancy carries on each request: name, roles as claims, the user's load
    /// access token and the expiry.
    /// </summary>
    public class NancyUser : IUserIdentity
    {
        public virtual string UserName { get; set; }

        public virtual IEnumerable<string> Claims { get; set; }

        public virtual string AccessToken { get; set; }

        public virtual DateTime Expires { get; set; }
    }
}
