/*
 * Tests LocalIndex, a per-space index of paths kept in a SQLite database file under a fresh temp
 * folder. Add seeds entries from a short notation, and the tests check how Children orders its
 * results, how Rename and Remove treat a subtree, and how the activity log is capped. Names with _
 * and %, the wildcards of SQL LIKE, check that these characters only match themselves.
 */
using Microsoft.Data.Sqlite;
using RenroTix.Drive.Core.Sync;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

public sealed class LocalIndexTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "rtd-idx-" + Guid.NewGuid().ToString("N"));
    readonly LocalIndex _index;

    public LocalIndexTests() => _index = new LocalIndex(Path.Combine(_dir, "index", "space-7.db"));

    /// <summary>
    /// The index is disposed and the pools cleared before the folder is deleted; otherwise the
    /// delete can hit the still-open database file.
    /// </summary>
    public void Dispose()
    {
        _index.Dispose();
        // The pool keeps the file open after Dispose.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    void Add(params string[] paths)
    {
        // A trailing slash marks a folder.
        foreach (var p in paths)
            _index.Upsert(new IndexEntry { Path = p.TrimEnd('/'), IsDir = p.EndsWith('/'), RemoteSize = 1, Pinned = p.Contains("pin") });
    }

    List<string> Paths() => _index.All().Select(e => e.Path).ToList();

    [Theory]
    [InlineData("", "50%,a_b,axb,z.txt")]
    [InlineData("a_b", "a_b/deep,a_b/1.txt")]
    [InlineData("50%", "50%/3.txt")]
    public void ChildrenAreDirectFoldersFirstAndWildcardsMatchThemselves(string dir, string expected)
    {
        // For the root, the direct children are the folders 50%, a_b and axb, then z.txt. 500 has
        // no row of its own, so it is not listed. Under a_b, the folder deep comes before 1.txt,
        // and nothing from axb appears. Under 50%, 500/4.txt is excluded.
        Add("z.txt", "a_b/", "a_b/1.txt", "a_b/deep/", "a_b/deep/5.txt", "axb/", "axb/2.txt",
            "50%/", "50%/3.txt", "500/4.txt");
        Assert.Equal(expected.Split(','), _index.Children(dir).Select(e => e.Path));
    }

    [Fact]
    public void RenameReKeysTheSubtreeOnly()
    {
        Add("a_b/", "a_b/pin.txt", "a_b/d/e.txt", "a_bc.txt", "axb/2.txt");
        // a_bc.txt shares the a_b prefix without a slash after it, so it keeps its key. The
        // expected list assumes All returns entries in path order.
        _index.Rename("a_b", "x/y");
        Assert.Equal(["a_bc.txt", "axb/2.txt", "x/y", "x/y/d/e.txt", "x/y/pin.txt"], Paths());
        // The row moves whole, not just its key.
        Assert.True(_index.Get("x/y/pin.txt")!.Pinned);
    }

    [Theory]
    [InlineData(true, "a_bc.txt,axb/2.txt")]
    [InlineData(false, "a_b/c.txt,a_bc.txt,axb/2.txt")]
    public void RemoveTakesTheSubtreeOnlyWhenAsked(bool subtree, string left)
    {
        Add("a_b/", "a_b/c.txt", "a_bc.txt", "axb/2.txt");
        // With subtree false, only the a_b row goes, and a_b/c.txt stays.
        _index.Remove("a_b", subtree);
        Assert.Equal(left.Split(','), Paths());
    }

    [Fact]
    public void ActivityIsNewestFirstAndKeepsTheLast2001()
    {
        // RecentActivity(1) returns only the newest entry. With no argument, the earlier upload
        // comes second, with a null detail.
        _index.LogActivity("upload", "a.txt");
        _index.LogActivity("delete", "b.txt", "to trash");
        var recent = _index.RecentActivity(1);
        Assert.Equal(("delete", "b.txt", "to trash"), (recent[0].kind, recent[0].path, recent[0].detail));
        Assert.Null(_index.RecentActivity()[1].detail);

        // After 2 + 2003 = 2005 entries, 2001 remain, and the last one written, f2002, comes
        // first.
        for (var i = 0; i < 2003; i++) _index.LogActivity("upload", $"f{i}");
        var all = _index.RecentActivity(5000);
        Assert.Equal(2001, all.Count);
        Assert.Equal("f2002", all[0].path);
    }
}
