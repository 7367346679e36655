/*
 * Exercises three engine services against real temporary files. One storer class writes an XML
 * settings file and its mutex variant reads it back. The mutex file logger lists, reads and
 * deletes its own log files. The master encryptor is reached through two helper classes. Each test
 * gets its own directory from NewTempDir, so runs do not share files.
 */
using System;
using System.IO;
using System.Linq;
using APIConnectorEngine.Dalnebex;
using APIConnectorEngine.Dalnebex.Connector_Services;
using APIConnectorInterfaces;
using Xunit;

public class EngineServicesTests
{
    private static string NewTempDir()
    {
        // The GUID in "N" format (32 hex digits, no hyphens) keeps repeated or parallel runs from
        // picking the same directory.
        var dir = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void SettingsStorerReadsABoolBackAsABool()
    {
        // The "user" subfolder does not exist yet, so saving has to create it.
        var path = Path.Combine(NewTempDir(), "user", "settings.xml");
        new XmlFileSettingsStorer(path, new TestLogger()).SaveSetting("AllowSensitiveContent", true);

        // Reading through the other storer class checks that both classes use one file format. The
        // default is false, so getting true back shows the saved value was actually read and typed
        // as bool.
        object value = new XmlFileSettingsStorerWithMutex(path, new TestLogger()).GetSetting("AllowSensitiveContent", false);

        Assert.IsType<bool>(value);
        Assert.True((bool)value);
    }

    [Fact]
    public void FileLoggerListsReadsAndDeletesItsLogs()
    {
        var logger = new XmlFileLoggerWithMutex(NewTempDir(), eLogLevel.Info);
        // Trace is below the Info level given to the constructor, so this message must not appear
        // in the log.
        logger.Trace(this, "below the level");
        logger.Info(this, "started");
        logger.Error(this, new InvalidOperationException("boom"), "it failed");

        var ids = logger.GetIDs().Select(f => f.ID).ToList();
        Assert.Contains("LatestError.html", ids);
        // Single fails if the logger wrote no file starting with "Log_", or more than one.
        var logId = ids.Single(id => id.StartsWith("Log_"));
        Assert.True(logger.GetIDs().All(f => f.Size > 0));

        var contents = logger.GetContents(logId);
        Assert.Contains("started", contents);
        Assert.Contains("it failed", contents);
        Assert.DoesNotContain("below the level", contents);
        Assert.Contains("boom", logger.GetContents("LatestError.html"));

        logger.Delete(logId);
        // After deletion, GetContents returns null for that id rather than throwing.
        Assert.Null(logger.GetContents(logId));
        Assert.DoesNotContain(logId, logger.GetIDs().Select(f => f.ID));
    }

    [Fact]
    public void MasterEncryptorIsOneKeyUnderBothNamesKeptInAFile()
    {
        // The text before the first ':' of the ciphertext must also begin the key file, which the
        // last assert checks.
        string encrypted = DalnebexHelpers.GetMasterEncryptor().Encrypt("proxy password");

        Assert.Equal("proxy password", encrypted.MasterDecrypt());
        Assert.Equal("proxy password", QwcHelpers.MasterDecrypt(QwcHelpers.MasterEncrypt("proxy password")));
        Assert.StartsWith(encrypted.Split(':')[0] + ":", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DalnebexHelpers.DEFAULT_KEY_FILE)));
    }
}
