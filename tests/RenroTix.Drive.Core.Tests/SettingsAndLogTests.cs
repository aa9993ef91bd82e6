/*
 * Checks that DriveSettings saves to the path it was loaded from and loads the same values back. A
 * missing file, malformed JSON or JSON null loads as defaults that the next Save writes over.
 * DriveLog rotates its file only once the existing file is larger than 5,000,000 bytes.
 */
using Xunit;

namespace RenroTix.Drive.Core.Tests;

public sealed class SettingsAndLogTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "rtd-set-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public void SettingsSaveToTheFileTheyCameFromAndLoadBack()
    {
        // Neither the folder nor its "sub" folder exists yet.
        var file = Path.Combine(_dir, "sub", "settings.json");
        // A missing file gives defaults bound to its path; Save makes the folder.
        var s = DriveSettings.Load(file);
        s.Server = "http://127.0.0.1:5080";
        s.SelectedSpaces = [3, 7];
        s.KnownSpaces = [];
        s.ExcludedFolders[7] = ["photos/raw"];
        s.SpaceFolders[3] = Path.Combine(_dir, "Drive", "Team");
        s.PausedUntil = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        s.LockAfterMinutes = 5;
        s.Save();

        // A second Load reads the file fresh, so every check below comes from the saved JSON.
        var t = DriveSettings.Load(file);
        Assert.Equal("http://127.0.0.1:5080", t.Server);
        Assert.Equal([3, 7], t.SelectedSpaces);
        Assert.NotNull(t.KnownSpaces); // an empty list stays apart from "never known"
        Assert.Empty(t.KnownSpaces);
        Assert.Equal(["photos/raw"], t.ExcludedFolders[7]);
        Assert.Equal(s.SpaceFolders[3], t.SpaceFolders[3]);
        Assert.Equal(s.PausedUntil, t.PausedUntil);
        Assert.Equal(5, t.LockAfterMinutes);

        // A second save through the loaded instance goes to the same file.
        t.Theme = "dark";
        t.Save();
        Assert.Equal("dark", DriveSettings.Load(file).Theme);
    }

    [Theory]
    [InlineData("{ \"server\": ")] // malformed JSON
    [InlineData("null")]            // valid JSON that deserializes to nothing
    public void BrokenSettingsGiveDefaultsThatSaveOverTheFile(string content)
    {
        var file = Path.Combine(_dir, "settings.json");
        Directory.CreateDirectory(_dir);
        File.WriteAllText(file, content);

        var s = DriveSettings.Load(file);
        // Broken content gives the same defaults: the default server, lock on start, and no known
        // spaces.
        Assert.Equal(DriveSettings.DefaultServer, s.Server);
        Assert.True(s.LockOnStart);
        Assert.Null(s.KnownSpaces);
        s.SetupDone = true;
        // Save replaces the broken content, so the next load sees the change.
        s.Save();
        Assert.True(DriveSettings.Load(file).SetupDone);
    }

    [Theory]
    [InlineData(5_000_000, false)]
    [InlineData(5_000_001, true)]
    public void LogRotatesOnlyPastFiveMillionBytes(long size, bool rotates)
    {
        var file = Path.Combine(_dir, "logs", "drive.log");
        var log = new DriveLog(file);
        // The file length is set to exactly 5,000,000 bytes or one byte more, without writing the
        // data.
        using (var f = File.Create(file)) f.SetLength(size);
        File.WriteAllText(file + ".1", "older");

        // Rotation depends on the size the file has when the line is written.
        log.Write("hello");

        if (rotates)
        {
            // The full log replaces the older copy, and the line starts a fresh file.
            Assert.Equal(size, new FileInfo(file + ".1").Length);
            // Something precedes the message, which ends the line after a space.
            Assert.EndsWith(" hello" + Environment.NewLine, File.ReadAllText(file));
            Assert.True(new FileInfo(file).Length < 100);
        }
        else
        {
            Assert.Equal("older", File.ReadAllText(file + ".1"));
            // Not rotated: the line was added to the large file and the older copy is left as it
            // was.
            Assert.True(new FileInfo(file).Length > size);
        }
    }
}
