/*
 * Checks that Logger writes channel-tagged lines to logs.txt under the local application data
 * folder, drops verbose messages, and stops writing once the game quits. Each message carries a
 * fresh GUID, so a match cannot come from earlier text in the same file.
 */
using System;
using System.IO;
using Xunit;

public class LoggingTests
{
    private static string ReadLog()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GameConstants.GameName, "logs.txt");
        // ReadWrite sharing lets the test open the file while the logger still holds it open for
        // writing.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream))
            return reader.ReadToEnd();
    }

    [Fact]
    public void ChannelMessageReachesLogFileAndLowerLevelIsDropped()
    {
        Logger.CreateLogFile();
        string id = Guid.NewGuid().ToString("N");
        Logger.Log(LogChannels.Vehicles, "kept " + id);
        Logger.LogVerbose(LogChannels.Vehicles, "dropped " + id);
        // Errors flush the file at once.
        Logger.LogError(LogChannels.Sound, "flush " + id);

        string log = ReadLog();
        Assert.Contains("[Vehicles] kept " + id, log);
        Assert.Contains("[Sound] (Error) flush " + id, log);
        Assert.DoesNotContain("dropped " + id, log);
    }

    [Fact]
    public void QuittingTheGameShutsTheLogFileDown()
    {
        StartTests.StartGame(1f / 60f);
        UnityEngine.PlayerLoop.Quit();
        string id = Guid.NewGuid().ToString("N");
        Logger.LogError(LogChannels.IO, "after quit " + id);
        try
        {
            Assert.DoesNotContain(id, ReadLog());
        }
        finally
        {
            // Reopened in finally so that later tests can log again even when the assertion fails.
            Logger.CreateLogFile();
        }
    }
}
