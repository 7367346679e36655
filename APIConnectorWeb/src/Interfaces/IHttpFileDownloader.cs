/*
 * Downloads a URL and returns its content as a string.
 */
namespace APIConnectorWeb.Interfaces
{
    public interface IHttpFileDownloader
    {
        string Download(string url);
    }
}
