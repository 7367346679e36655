/*
 * Shared role constants: ADMIN_CLAIM is the role name IsAdmin checks, and ADMIN wraps it as a
 * one-item claims array.
 */
namespace APIConnectorWeb.Nancy.Users
{
    public static class Claims
    {
        public static readonly string ADMIN_CLAIM = "Admin";
        public static readonly string[] NONE = { "" };
        public static readonly string[] ADMIN = { ADMIN_CLAIM };
    }
}
