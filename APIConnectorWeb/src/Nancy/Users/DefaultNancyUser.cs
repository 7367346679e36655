/*
 * A single, fixed administrator identity that serves as both a NancyUser and an IUser, with a
 * constant name and token, admin claims and an expiry of DateTime.MaxValue. Every NancyUser setter
 * ignores its value, so code that assigns UserName, Claims, AccessToken or Expires leaves the
 * reported values unchanged. The explicit IUser.AccessToken and the other IUser members return the
 * same constants, so a lookup by name or token through the IUser view matches what the Nancy side
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using APIConnectorWeb.Interfaces;

namespace APIConnectorWeb.Nancy.Users
{
    public class DefaultNancyUser : NancyUser, IUser
    {
        private static readonly string _name = "Admin (Default)";
        private static readonly string _token = "DEFAULT";
        /// <summary>
        /// Created eagerly when the type is initialised; the constructor is private, so Instance is
        /// the only object of this type.
        /// </summary>
        private static readonly DefaultNancyUser _instance = new DefaultNancyUser();

        private DefaultNancyUser()
        {
        }

        public static DefaultNancyUser Instance { get { return _instance; } }

        public override string UserName
        {
            get { return _name; }
            set { } // Intentionally left blank.
        }

        public override IEnumerable<string> Claims
        {
            get { return Users.Claims.ADMIN; }
            set { } // Intentionally left blank.
        }

        public override string AccessToken
        {
            get { return _token; }
            set { } // Intentionally left blank.
        }

        public override DateTime Expires
        {
            get { return DateTime.MaxValue; }
            set { } // Intentionally left blank.
        }

        public string Guid { get { return MiscHelpers.WebEditionHelpers.DEFAULT_NON_GUID; } }
        public string Name { get { return _name; } }
        string IUser.AccessToken { get { return _token; } }
        public bool IsAdmin { get { return true; } }
        public IEnumerable<string> RolesAsArray() { return Users.Claims.ADMIN; }
    }
}
