/*
 * Tests LocalDropService.CopyAsync, which copies chosen local files and folders into a folder
 * under a drive root. Each test builds files in its own temp folder with Make, calls CopyAsync
 * through Drop, and checks the returned relative paths and counters along with what ends up on
 * disk. The cases cover repeated sources, ignored names, renaming on name clashes, the free-space
 * and per-file limits, and refusing to drop a folder into itself. Dispose deletes the whole temp
 * folder.
 */
using RenroTix.Drive.Core.Uploads;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

public sealed class LocalDropServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder under the OS temp path, so tests never share files;
    /// Root is its Drive subfolder and Src points into its src subfolder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "rtd-drop-" + Guid.NewGuid().ToString("N"));
    string Root => Path.Combine(_dir, "Drive");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Takes a slash-separated path relative to the test folder, creates any missing parent
    /// folders, writes the content and returns the full path.
    /// </summary>
    string Make(string rel, string content = "")
    {
        var path = Path.Combine(_dir, rel.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    string Src(string rel) => Path.Combine(_dir, "src", rel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Fills in defaults of nothing ignored, free -1 and maxFile 0, which the limit test's cases
    /// mark as both checks off.
    /// </summary>
    static Task<LocalDropResult> Drop(string root, string folder, IEnumerable<string> sources,
        Func<string, bool>? ignored = null, long free = -1, long maxFile = 0) =>
        LocalDropService.CopyAsync(root, folder, sources, ignored ?? (_ => false), free, maxFile);

    [Fact]
    public async Task CopiesATreeLeavingTheOriginalsAndSkippingIgnoredNames()
    {
        Make("src/report.txt", "0123456789");
        Make("src/album/one.jpg", "one");
        Make("src/album/sub/two.jpg", "two");
        Make("src/album/.DS_Store", "x");
        Make("src/album/cache/a.tmp", "a");
        Make("src/album/cache/b.tmp", "b");
        var stamp = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Src("report.txt"), stamp);

        // The folder and a file inside it, and the same file twice: each is copied once.
        var result = await Drop(Root, "/inbox//", [Src("report.txt"), Src("album"), Src("album/one.jpg"), Src("report.txt")],
            p => p.EndsWith("/.DS_Store") || p == "inbox/album/cache");

        // The expected order follows the sources: report.txt, then album's tree. The second
        // report.txt and album/one.jpg add nothing. The leading and doubled slashes of "/inbox//"
        // are gone, since the ignore callback is expected to see "inbox/album/cache".
        Assert.Equal(["inbox/report.txt", "inbox/album/one.jpg", "inbox/album/sub/two.jpg"],
            result.Files.Select(f => f.RelativePath));
        // Bytes are 10 + 3 + 3 = 16 from the three copied files. Skipped is 2, which fits
        // .DS_Store plus the cache folder counted as one entry rather than as its two files.
        Assert.Equal((2, 16L, 0, 2), (result.Folders, result.Bytes, result.Renamed, result.Skipped));
        Assert.Equal("two", File.ReadAllText(Path.Combine(Root, "inbox", "album", "sub", "two.jpg")));
        // The copy is expected to keep the source's last-write time.
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(Root, "inbox", "report.txt")));
        Assert.False(Directory.Exists(Path.Combine(Root, "inbox", "album", "cache")));
        Assert.True(File.Exists(Src("album/one.jpg")));
        // A finished drop is expected to leave no .hgpart part files anywhere under the root.
        Assert.Empty(Directory.EnumerateFiles(Root, "*.hgpart", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task TopLevelClashesAreRenamedNeverOverwritten()
    {
        Make("Drive/report.txt", "mine");
        Make("Drive/report (2).txt", "mine too");
        Make("Drive/notes.txt.hgpart"); // an interrupted copy holds its name
        Make("Drive/album/keep.jpg");
        Make("src/report.txt", "new");
        Make("src/notes.txt", "n");
        Make("src/album/one.jpg", "one");

        // An empty folder drops straight into the root, where the clashing names already sit.
        var result = await Drop(Root, "", [Src("report.txt"), Src("notes.txt"), Src("album")]);

        // report.txt and report (2).txt both exist, so the new file takes (3). notes.txt is free,
        // but notes.txt.hgpart holds the name, so it becomes notes (2).txt. album exists, so its
        // whole tree goes under album (2), with no renaming inside it.
        Assert.Equal(["report (3).txt", "notes (2).txt", "album (2)/one.jpg"], result.Files.Select(f => f.RelativePath));
        Assert.Equal(3, result.Renamed);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Root, "report.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(Root, "report (3).txt")));
    }

    [Theory]
    [InlineData(14, 0, true)]   // 15 bytes into 14 free
    [InlineData(100, 9, true)]  // the 10-byte file is over the per-file limit
    [InlineData(15, 10, false)] // both limits met exactly
    [InlineData(-1, 0, false)]  // both checks off
    public async Task LimitsRefuseTheWholeDropBeforeAnyWrite(long free, long maxFile, bool refused)
    {
        // Together these are 10 + 5 = 15 bytes, and the largest file is 10 bytes, which is what
        // each InlineData case is measured against.
        Make("src/album/ten.bin", "0123456789");
        Make("src/album/five.bin", "01234");
        var drop = Drop(Root, "inbox", [Src("album")], free: free, maxFile: maxFile);
        if (refused)
        {
            await Assert.ThrowsAsync<IOException>(() => drop);
            // No inbox folder may exist after a refusal, so the limits must be checked before
            // anything is created.
            Assert.False(Directory.Exists(Path.Combine(Root, "inbox")));
        }
        else Assert.Equal(2, (await drop).Files.Count);
    }

    [Theory]
    [InlineData("inbox/docs", true)]
    [InlineData("inbox/docs/deeper", true)]
    [InlineData("inbox/docs2", false)]
    public async Task AFolderIsNotDroppedIntoItself(string folder, bool refused)
    {
        Make("Drive/inbox/docs/a.txt", "a");
        // The source already lies inside the root at inbox/docs. Dropping it there or deeper must
        // throw IOException, while inbox/docs2, which only shares the text prefix, takes a normal
        // copy.
        var drop = Drop(Root, folder, [Path.Combine(Root, "inbox", "docs")]);
        if (refused) await Assert.ThrowsAsync<IOException>(() => drop);
        else Assert.Equal([folder + "/docs/a.txt"], (await drop).Files.Select(f => f.RelativePath));
    }
}
