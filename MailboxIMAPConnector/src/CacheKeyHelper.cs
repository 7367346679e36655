using System;

namespace MailboxIMAPConnector
{
    /// <summary>A cache key, and whether it could be made (every part known).</summary>
    public class CacheKey
    {
        public bool IsValid { get; set; }
        public string Key { get; set; }
    }

    /// <summary>
    /// The cache key of one message: the cache version, then server, user, folder, UIDVALIDITY and UID, which together
    /// name one message for as long as the folder keeps its UIDVALIDITY. A key with an unknown part is not valid.
    /// </summary>
    public static class CacheKeyHelper
    {
        public static CacheKey GetCacheKey(int version, params string[] parts)
        {
            if (Array.Exists(parts, string.IsNullOrEmpty))
            {
                return new CacheKey { IsValid = false };
            }

            return new CacheKey
            {
                IsValid = true,
                Key = "v" + version + "/" + string.Join("/", parts)
            };
        }
    }
}
