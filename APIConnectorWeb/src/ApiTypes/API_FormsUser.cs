/*
 * Maps forms-login users between the stored FormsUser type and the API_FormsUser record sent to
 * and from the browser. A list conversion wraps each user together with a user limit and marks the
 * one matching the current user. The inbound conversion trims the text fields and turns the admin
 * flag into role text. Also holds small wrappers for a table list and a single new value.
 */
using System.Collections.Generic;
using System.Linq;
using APIConnectorWeb.Interfaces;
using APIConnectorWeb.Nancy.Users;

namespace APIConnectorWeb.ApiTypes
{
    public class API_FormsUsers
    {
        public int UserLimit { get; set; }

        public IEnumerable<API_FormsUser> Users { get; set; }

        /// <summary>
        /// Users is a deferred Select, so each enumeration converts the source users again.
        /// </summary>
        public static API_FormsUsers Convert(int numberOfLogins, IEnumerable<FormsUser> users, IUser currentUser)
        {
            return new API_FormsUsers
            {
                UserLimit = numberOfLogins,
                Users = Convert(users, currentUser),
            };
        }

        private static IEnumerable<API_FormsUser> Convert(IEnumerable<FormsUser> users, IUser currentUser)
        {
            return users.Select(user => API_FormsUser.Convert(user, currentUser));
        }
    }

    public class API_ConnectorTables
    {
        public IEnumerable<API_Table> Tables { get; set; }
    }

    public class API_FormsUser
    {
        public string Guid { get; set; }
        public string UserName { get; set; }

        public string UserNameErrorText { get; set; }

        public bool CanShowPassword { get; set; }

        public bool RequiresPassword { get; set; }

        public string Password { get; set; }

        public string PasswordErrorText { get; set; }

        public string Token { get; set; }

        public string TokenErrorText { get; set; }

        public bool IsAdmin { get; set; }

        public bool IsCurrentUser { get; set; }

        /// <summary>
        /// True when any of the three error texts is non-empty.
        /// </summary>
        public bool HasValidationErrors => !string.IsNullOrEmpty(UserNameErrorText) || !string.IsNullOrEmpty(PasswordErrorText) || !string.IsNullOrEmpty(TokenErrorText);

        /// <summary>
        /// Trims user name, password and token, keeping nulls null, and sets the role text from the
        /// admin flag; error texts are not carried over.
        /// </summary>
        public static FormsUser Convert(API_FormsUser user)
        {
            return new FormsUser
            {
                Guid = user.Guid,
                Username = user.UserName?.Trim(),
                CanShowPassword = user.CanShowPassword,
                RequiresPassword = user.RequiresPassword,
                Password = user.Password?.Trim(),
                UserAccessToken = user.Token?.Trim(),
                RolesAsString = string.Join(",", user.IsAdmin == true ? Claims.ADMIN : Claims.NONE),
            };
        }

        /// <summary>
        /// IsCurrentUser is true only when currentUser is given and its Guid equals this user's.
        /// </summary>
        public static API_FormsUser Convert(FormsUser user, IUser currentUser = null)
        {
            return new API_FormsUser
            {
                Guid = user.Guid,
                UserName = user.Username,
                CanShowPassword = user.CanShowPassword,
                RequiresPassword = user.RequiresPassword,
                Password = user.Password,
                Token = user.AccessToken,
                IsAdmin = user.IsAdmin,
                IsCurrentUser = currentUser != null && user.Guid == currentUser.Guid
            };
        }
    }

    /// <summary>
    /// Wraps one text value for a reply.
    /// </summary>
    public class API_NewValue
    {
        public string Value { get; set; }

        public API_NewValue(string value)
        {
            Value = value;
        }
    }
}
