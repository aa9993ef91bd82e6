/*
 * Drives the trash, version and share-link calls of DriveApiClient against a fresh server for each
 * test. Content goes in through ServerFixture.PutAsync or a sync engine. State is then read back
 * through TrashAsync, VersionsAsync or Share2StateAsync after each change. The share test also
 * fetches the link with a plain HttpClient, acting as someone outside the account, and checks that
 * opens, guest timers and access requests change as a result.
 */
using RenroTix.Drive.Core.Api;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

/// <summary>Trash, version history and sharing against the stand-in server, as the App's pages call them.</summary>
public class OnlineTrashVersionShareTests
{
    [Fact]
    public async Task TrashRestoresAndPurges()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        await ServerFixture.PutAsync(api, 1, "a.txt", "aaa");
        await ServerFixture.PutAsync(api, 1, "dir/b.txt", "bb");
        await ServerFixture.PutAsync(api, 1, "c.txt", "c");

        // An empty result from DeleteManyAsync is what the test takes as all three deleted.
        Assert.Empty(await api.DeleteManyAsync(1, ["a.txt", "dir", "c.txt"]));
        var trash = (await api.TrashAsync(1)).Entries;
        // The deleted folder is one trash entry, not one per file. The list is sorted because the
        // order the server returns is not what is being checked.
        Assert.Equal(["a.txt", "c.txt", "dir"], trash.Select(e => e.Path).Order());
        Assert.All(trash, e => Assert.False(string.IsNullOrEmpty(e.DeletedAt)));
        // With everything trashed, the live listing of the root is empty.
        Assert.Empty((await api.ListAsync(1, "")).Entries);

        // Restoring the folder also brings back the file inside it.
        await api.RestoreAsync(1, "dir");
        Assert.Equal("bb", await ServerFixture.GetAsync(api, 1, "dir/b.txt"));
        await api.PurgeAsync(1, "a.txt");
        Assert.Equal("c.txt", Assert.Single((await api.TrashAsync(1)).Entries).Path);
        // An empty path purges everything still in the trash.
        await api.PurgeAsync(1, "");
        Assert.Empty((await api.TrashAsync(1)).Entries);
        // Only "bb" is left live, so 2 bytes are used; purged items no longer count.
        Assert.Equal(2, (await ServerFixture.SpaceAsync(api)).Used);
    }

    [Fact]
    public async Task RestoringAVersionKeepsTheCurrentContent()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        var a = f.Engine(api, await ServerFixture.SpaceAsync(api), "a");
        // Each sync uploads the current text, so the file has two server revisions: "first" (5
        // bytes), then the longer one.
        File.WriteAllText(a.ToLocal("f.txt"), "first");
        await a.SyncOnceAsync();
        File.WriteAllText(a.ToLocal("f.txt"), "second, longer");
        await a.SyncOnceAsync();

        // The list holds only the older revision; the current content is not listed as a version.
        var old = Assert.Single((await api.VersionsAsync(1, "f.txt")).Versions);
        Assert.Equal(5, old.Size);
        // Passing the version id downloads that revision rather than the current one.
        Assert.Equal("first", await ServerFixture.GetAsync(api, 1, "f.txt", old.Id));

        await api.RestoreVersionAsync(1, old.Id);
        // The restore happens on the server, and the next sync brings it down to the local folder.
        await a.SyncOnceAsync();
        Assert.Equal("first", File.ReadAllText(a.ToLocal("f.txt")));
        var kept = (await api.VersionsAsync(1, "f.txt")).Versions;
        // The replaced 14-byte content is now kept as a version, so restoring loses nothing.
        Assert.Contains(kept, v => v.Size == "second, longer".Length);
    }

    [Fact]
    public async Task ShareLinkInvitesAndRequests()
    {
        await using var f = await ServerFixture.StartAsync();
        var api = await f.SignedInAsync();
        await ServerFixture.PutAsync(api, 1, "report.txt", "numbers");
        using var web = new HttpClient();

        // ShareWindow's load: no link yet, sharing allowed, so it makes one.
        var st = await api.Share2StateAsync(1, "report.txt");
        // Share true means the file may be shared; with Link still null, the window creates one.
        Assert.True(st.Share);
        Assert.Null(st.Link);
        st = await api.Share2Async(1, "report.txt", "create");
        // A new link starts restricted, and Expires 0 means it has no end.
        Assert.Equal(("restricted", 0L), (st.Link!.Access, st.Link.Expires));

        // Public for 7 days: anyone with the link gets the file, and the opens are counted.
        st = await api.Share2Async(1, "report.txt", "access", "public", "7d", true);
        // Expires is in Unix seconds: 7 days is 604,800, and 60 seconds of slack covers the time
        // the test takes.
        Assert.InRange(st.Link!.Expires - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 7 * 86400 - 60, 7 * 86400);
        Assert.Equal("numbers", await web.GetStringAsync(st.Link.Url));
        // The single anonymous fetch just made is counted as one open.
        Assert.Equal(1, (await api.Share2StateAsync(1, "report.txt")).Link!.Opens);

        // An invited guest's time starts when they first open it.
        st = await api.Share2Async(1, "report.txt", "invite", duration: "24h", email: "guest@example.test");
        var guest = Assert.Single(st.People);
        // An invited guest starts with no time left counting and uses one guest slot.
        Assert.Equal(("invited", (long?)null, 1), (guest.Status, guest.Left, st.Guests.Used));
        // The guest's first open, identified by the email query parameter, starts their 24 hours.
        await web.GetStringAsync(st.Link!.Url + "?email=guest@example.test");
        guest = Assert.Single((await api.Share2StateAsync(1, "report.txt")).People);
        Assert.Equal("active", guest.Status);
        // 24h is 86,400 seconds, less up to 60 for the test's own time.
        Assert.InRange(guest.Left!.Value, 86400 - 60, 86400);

        // Restricted again: someone else asks, and is let in with no end.
        await api.Share2Async(1, "report.txt", "access", "restricted");
        var asked = await web.GetAsync(st.Link.Url + "?email=other@example.test&message=please");
        // The link is restricted again, so an unknown visitor is refused, and the message is
        // stored as a request.
        Assert.Equal(403, (int)asked.StatusCode);
        var request = Assert.Single((await api.Share2StateAsync(1, "report.txt")).Requests);
        Assert.Equal(("other@example.test", "please"), (request.Email, request.Message));
        // Approving with "forever" removes the request and adds an active person with no time
        // limit.
        st = await api.Share2Async(1, "report.txt", "approve", duration: "forever", grant: request.Id);
        Assert.Empty(st.Requests);
        Assert.Contains(st.People, p => p is { Email: "other@example.test", Status: "active", Left: null });

        // Revoking by the guest's grant id leaves only the approved person.
        st = await api.Share2Async(1, "report.txt", "revoke", grant: guest.Id);
        Assert.Equal("other@example.test", Assert.Single(st.People).Email);
    }
}
