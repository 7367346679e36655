/*
 * Checks that a checker built from a list of allowed folders grants a path inside them. It refuses
 * a path elsewhere, a sibling folder whose name only starts with the allowed one, a path that
 * climbs out through "..", and any path when the list is null.
 */
using System.IO;
using APIConnectorInterfaces;
using Xunit;

public class PathPermissionCheckerTests
{
    [Fact]
    public void AWhiteListAllowsItsFoldersAndRefusesEveryOtherPath()
    {
        var allowed = Path.Combine(Path.GetTempPath(), "allowed-files");
        var checker = new PathPermissionChecker(new[] { allowed });

        Assert.True(checker.AllowedAccess(Path.Combine(allowed, "cities.json")));
        Assert.False(checker.AllowedAccess("/etc/passwd"));
        Assert.False(checker.AllowedAccess(allowed + "-other/cities.json"));
        Assert.False(checker.AllowedAccess(Path.Combine(allowed, "..", "cities.json")));
        Assert.False(new PathPermissionChecker(null).AllowedAccess(Path.Combine(allowed, "cities.json")));
    }
}
