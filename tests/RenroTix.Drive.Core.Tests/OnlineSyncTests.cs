using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

/// <summary>SyncEngine against the stand-in server: two folders of one space, as two PCs.</summary>
public class OnlineSyncTests
{
    private static string Read(SyncEngine e, string rel) => File.ReadAllText(e.ToLocal(rel));
    private static void Write(SyncEngine e, string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(e.ToLocal(rel))!);
        File.WriteAllText(e.ToLocal(rel), text);
    }

    [Fact]
    public async Task TwoFoldersOfOneSpaceFollowEachOther()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        var sp = await ServerFixture.SpaceAsync(api);
        var a = f.Engine(api, sp, "a");
        var b = f.Engine(api, sp, "b");

        // Made on one, arrives on the other.
        Write(a, "notes.txt", "one");
        Write(a, "docs/plan.txt", "plan");
        await a.SyncOnceAsync();
        await b.SyncOnceAsync();
        Assert.Equal("one", Read(b, "notes.txt"));
        Assert.Equal("plan", Read(b, "docs/plan.txt"));

        // Edited on both: the first edit stays under the name, the other is kept as a conflict copy.
        Write(a, "notes.txt", "from a");
        await a.SyncOnceAsync();
        Write(b, "notes.txt", "from b");
        await b.SyncOnceAsync();
        await a.SyncOnceAsync();
        Assert.Equal(1, b.PendingConflicts);
        // Reviewed (the Activity page), the conflict no longer holds the state after a pass.
        b.MarkConflictsReviewed();
        await b.SyncOnceAsync();
        Assert.Equal(SyncState.Idle, b.State);
        foreach (var e in new[] { a, b })
        {
            Assert.Equal("from a", Read(e, "notes.txt"));
            Assert.Equal("from b", File.ReadAllText(Assert.Single(Directory.GetFiles(e.Root, "notes (conflicted copy*"))));
        }

        // A rename goes up as a move: nothing in the trash, the old name gone on the other side.
        File.Move(a.ToLocal("docs/plan.txt"), a.ToLocal("docs/plan v2.txt"));
        await a.SyncOnceAsync();
        await b.SyncOnceAsync();
        Assert.Empty((await api.TrashAsync(sp.Id)).Entries);
        Assert.False(File.Exists(b.ToLocal("docs/plan.txt")));
        Assert.Equal("plan", Read(b, "docs/plan v2.txt"));

        // A local delete goes to the cloud's trash and off the other PC.
        File.Delete(b.ToLocal("notes.txt"));
        await b.SyncOnceAsync();
        await a.SyncOnceAsync();
        Assert.False(File.Exists(a.ToLocal("notes.txt")));
        Assert.Equal("notes.txt", Assert.Single((await api.TrashAsync(sp.Id)).Entries).Path);
        Assert.Equal(SyncState.Idle, a.State);
    }

    [Fact]
    public async Task ALocalFileInTheWayIsKeptAsAConflictCopyEachTime()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        var sp = await ServerFixture.SpaceAsync(api);
        var b = f.Engine(api, sp, "b");
        // Twice on one day, so the second copy can't take the first one's name.
        for (var i = 1; i <= 2; i++)
        {
            Write(b, "a.txt", "mine " + i);
            await ServerFixture.PutAsync(api, sp.Id, "a.txt", "cloud " + i);
            await b.SyncOnceAsync();
            Assert.Equal("cloud " + i, Read(b, "a.txt"));
            await api.DeleteAsync(sp.Id, "a.txt");
            await b.SyncOnceAsync();
        }
        Assert.Equal(["mine 1", "mine 2"], Directory.GetFiles(b.Root, "a (conflicted copy*").Select(File.ReadAllText).Order());
    }

    [Fact]
    public async Task DownloadsGetPastLeftoversAndFailures()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        var sp = await ServerFixture.SpaceAsync(api);
        var b = f.Engine(api, sp, "b");
        var failed = new List<string>();
        b.Activity += (_, a) => { if (a.Kind == "error") failed.Add(a.Path); };

        // A longer part file left from an earlier download of this path is not taken as its start.
        await ServerFixture.PutAsync(api, sp.Id, "short.txt", "new");
        Write(b, "short.txt.hgpart", "an older, longer file");
        // A folder where the part file goes makes this download fail until it is gone.
        await ServerFixture.PutAsync(api, sp.Id, "later.txt", "later");
        Directory.CreateDirectory(b.ToLocal("later.txt.hgpart"));
        await b.SyncOnceAsync();
        Assert.Equal("new", Read(b, "short.txt"));
        Assert.DoesNotContain("short.txt", failed);
        Assert.False(File.Exists(b.ToLocal("later.txt")));

        // The failed change is read again, and its error goes once it arrives.
        Directory.Delete(b.ToLocal("later.txt.hgpart"));
        await b.SyncOnceAsync();
        Assert.Equal("later", Read(b, "later.txt"));
        Assert.Equal(SyncState.Idle, b.State);
    }

    [Fact]
    public async Task MassDeleteIsHeldThenRestoredOrConfirmed()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        var sp = await ServerFixture.SpaceAsync(api);
        var a = f.Engine(api, sp, "a");
        for (var i = 0; i < 30; i++) Write(a, $"bulk/f{i}.txt", "x" + i);
        await a.SyncOnceAsync();
        void DeleteAll() { foreach (var file in Directory.GetFiles(a.ToLocal("bulk"))) File.Delete(file); }
        async Task<int> InCloud() => (await api.ListAsync(sp.Id, "bulk")).Entries.Count;

        DeleteAll();
        await a.SyncOnceAsync();
        Assert.Equal(30, a.PendingMassDelete);
        Assert.Equal(30, await InCloud());

        await a.RestoreMissingAsync();
        await a.SyncOnceAsync();
        Assert.Equal(0, a.PendingMassDelete);
        Assert.Equal("x7", Read(a, "bulk/f7.txt"));
        Assert.Equal(30, Directory.GetFiles(a.ToLocal("bulk")).Length);

        DeleteAll();
        await a.SyncOnceAsync();
        Assert.Equal(30, a.PendingMassDelete);
        a.ConfirmMassDelete();
        await a.SyncOnceAsync();
        Assert.Equal(0, a.PendingMassDelete);
        Assert.Equal(0, await InCloud());
        Assert.Equal(30, (await api.TrashAsync(sp.Id)).Entries.Count);
    }

    [Fact]
    public async Task AFolderTickedAgainIsDownloaded()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        var sp = await ServerFixture.SpaceAsync(api);
        var b = f.Engine(api, sp, "b");
        b.Options.ExcludedFolders.Add("photos");
        await ServerFixture.PutAsync(api, sp.Id, "photos/cat.txt", "cat");
        await b.SyncOnceAsync();
        Assert.False(File.Exists(b.ToLocal("photos/cat.txt")));

        // As SyncService.Apply does when the folder leaves the exclusions.
        b.Options.ExcludedFolders.Clear();
        await b.RestoreMissingAsync();
        await b.SyncOnceAsync();
        Assert.Equal("cat", Read(b, "photos/cat.txt"));
    }

    [Fact]
    public async Task KeepLocalBringsAFolderDownAndPinsIt()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        var sp = await ServerFixture.SpaceAsync(api);
        await ServerFixture.PutAsync(api, sp.Id, "keep/deep/x.txt", "kept");
        var b = f.Engine(api, sp, "b", out var index);

        await b.KeepLocalAsync("keep");

        Assert.Equal("kept", Read(b, "keep/deep/x.txt"));
        Assert.All(new[] { "keep", "keep/deep", "keep/deep/x.txt" }, p => Assert.True(index.Get(p)!.Pinned));
    }

    [Fact]
    public async Task TeamRoleDecidesWhatIsSent()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        var team = await ServerFixture.SpaceAsync(api, team: true);
        var t = f.Engine(api, team, "team");
        await t.SyncOnceAsync();
        Assert.True(Directory.Exists(t.ToLocal("Reports")));

        // Reports is granted for viewing only: the new file is noted, not uploaded.
        Write(t, "Reports/mine.txt", "no");
        Write(t, "Shared/ours.txt", "yes");
        await t.SyncOnceAsync();
        Assert.Contains("Reports/mine.txt", t.Errors.Keys);
        Assert.Equal(SyncState.NeedsAttention, t.State);
        Assert.Empty((await api.ListAsync(team.Id, "Reports")).Entries);
        Assert.Equal("Shared/ours.txt", Assert.Single((await api.ListAsync(team.Id, "Shared")).Entries).Path);

        // The service refuses the same changes when they come another way (Files page, web upload).
        var (path, why) = Assert.Single(await api.DeleteManyAsync(team.Id, ["Reports"]));
        Assert.Equal("Reports", path);
        Assert.False(string.IsNullOrEmpty(why));
        var refused = await Assert.ThrowsAsync<ApiException>(() => new Uploads.CloudUploadService(api)
            .UploadAsync(team, "Reports", [t.ToLocal("Reports/mine.txt")]));
        Assert.Equal((403, "forbidden"), (refused.Status, refused.Code));
    }
}
