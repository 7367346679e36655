/*
 * XML-serializable user records for forms authentication. FormsUsers maps the list to a Users
 * element of User items, and each FormsUser stores its expiry and roles as strings that are parsed
 * on each read. CanShowPassword and RequiresPassword are left out of the XML and set by the
 * manager after loading. FormsUserComparer supplies the ordinal name order used to sort the list.
 */
using APIConnectorInterfaces.Helpers;
using APIConnectorInterfaces.Interfaces.Connector_Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace APIConnectorWeb.Nancy.Users
{
    public class FormsUsers
    {
        [XmlArray("Users"), XmlArrayItem("User")]
        public List<FormsUser> Users { get; set; }
    }

    public class FormsUser : Interfaces.IUser
    {
        public string Guid { get; set; }
        public string Username { get; set; }
        public string UserAccessToken { get; set; }
        
        [XmlElement("Expires")]
        public string ExpiresAsString { get; set; }

        /// <summary>
        /// Read-only, so only ExpiresAsString is serialized. A null or empty string means no
        /// expiry; any other text must be in day/month/two-digit-year form, or ParseExact throws
        /// FormatException on every read.
        /// </summary>
        public DateTime Expires {
            get
                {
                    if (string.IsNullOrEmpty(ExpiresAsString))
                        return DateTime.MaxValue;
                    else
                        return DateTime.ParseExact(ExpiresAsString, "dd/MM/yy", System.Globalization.CultureInfo.InvariantCulture);
                }
        }

        [XmlIgnore]
        public bool CanShowPassword { get; set; }
        [XmlIgnore]
        public bool RequiresPassword { get; set; }

        public string Password { get; set; }
        public string PasswordHash { get; set; }

        [XmlElement("Roles")]
        public string RolesAsString { get; set; }

        public bool IsAdmin
        {
            get
            {
                return RolesAsArray().Contains(Users.Claims.ADMIN_CLAIM);
            }
        }

        /// <summary>
        /// Splits on commas and trims each entry, so "Admin, Viewer" gives "Admin" and "Viewer"; a
        /// null string gives no roles. IsAdmin then matches with the default, case-sensitive string
        /// equality.
        /// </summary>
        public IEnumerable<string> RolesAsArray()
        {
            if (RolesAsString != null)
            {
                return RolesAsString.Split(',').Select(a => a.Trim());
            }

            return new string[] { };
        }

        public string Name { get { return Username; } }
        public string AccessToken { get { return UserAccessToken; } }
    }

    public class FormsUserComparer : IComparer<FormsUser>
    {
        public int Compare(FormsUser x, FormsUser y)
        {
            return String.Compare(x.Name, y.Name, StringComparison.Ordinal);
        }
    }
}
