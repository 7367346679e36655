/*
 * Holds the versioned API base address that request URLs are built from.
 */
namespace TwitterConnector
{
    partial class TwitterConnector
    {
        private static readonly string ROOT_URL = @"https://api.twitter.com/1.1/";
    }
}
