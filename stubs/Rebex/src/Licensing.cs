// Stand-in for Rebex (see Rebex.csproj): the licence key that the callers set. This stand-in holds no licence and
// checks none; the key is kept as given.
namespace Rebex
{
    public static class Licensing
    {
        public static string Key { get; set; }
    }
}
