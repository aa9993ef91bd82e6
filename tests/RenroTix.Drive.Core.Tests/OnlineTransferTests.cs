/*
 * Exercises uploads and downloads over HTTP against a server that ServerFixture starts fresh for
 * each test. The first test uploads one small folder tree twice through CloudUploadService and
 * checks that the second copy gets a numbered name. It then checks that a tree larger than the
 * free space throws before anything appears on the server. It also checks that a sync engine
 * records a file that is over the per-file limit in its Errors. The second test cuts an upload
 * after its first chunk and resumes it by upload id, then downloads into a stream that already
 * holds the start of the file.
 */
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Uploads;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

/// <summary>Uploads and downloads against the stand-in server: CloudUploadService, limits, resume.</summary>
public class OnlineTransferTests
{
    [Fact]
    public async Task CloudUploadSendsTreesRenamesOnClashAndKeepsToTheLimits()
    {
        // 3 << 20 is 3,145,728 bytes of quota and 1 << 20 is 1,048,576 bytes per file; the
        // callback runs before the server is built, so the limits hold from the first request.
        await using var f = await ServerFixture.StartAsync(s => { s.Quota = 3 << 20; s.MaxFile = 1 << 20; });
        var api = await f.SignedInAsync();
        var up = new CloudUploadService(api);
        var src = Directory.CreateDirectory(Path.Combine(f.Dir, "Project")).FullName;
        File.WriteAllText(Path.Combine(src, "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(src, "sub"));
        File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "bb");

        // The space is fetched again before each upload so the service works from current usage.
        var first = await up.UploadAsync(await ServerFixture.SpaceAsync(api), "Inbox", [src]);
        var again = await up.UploadAsync(await ServerFixture.SpaceAsync(api), "Inbox", [src]);
        // One file of 1 byte plus one of 2 bytes gives 2 files and 3 bytes; nothing clashed yet.
        Assert.Equal((2, 3L, 0), (first.Files, first.Bytes, first.RenamedItems));
        // Only the top folder clashes, so one rename covers the whole second tree.
        Assert.Equal(1, again.RenamedItems);
        Assert.Equal(["Inbox/Project", "Inbox/Project (2)"], (await api.ListAsync(1, "Inbox")).Entries.Select(e => e.Path));
        Assert.Equal("bb", await ServerFixture.GetAsync(api, 1, "Inbox/Project (2)/sub/b.txt"));
        var sp = await ServerFixture.SpaceAsync(api);
        // The tree went up twice: 4 files, 6 bytes.
        Assert.Equal((4L, 6L), (sp.Files, sp.Used));

        // More than the free space: refused before anything is sent.
        var big = Directory.CreateDirectory(Path.Combine(f.Dir, "Big")).FullName;
        // Four files of 900,000 bytes make 3,600,000 bytes, more than the quota, yet each is under
        // the per-file limit, so only the total can cause the refusal.
        for (var i = 0; i < 4; i++)
            using (var fs = File.Create(Path.Combine(big, $"part{i}.bin"))) fs.SetLength(900_000);
        await Assert.ThrowsAsync<IOException>(() => up.UploadAsync(sp, "", [big]));
        Assert.DoesNotContain((await api.ListAsync(1, "")).Entries, e => e.Name == "Big");

        // Past the per-file limit, the service refuses what sync sends and the engine notes it.
        var a = f.Engine(api, sp, "a");
        // 2 << 20 is 2,097,152 bytes, over the 1 MiB file limit but inside the free space, so only
        // the per-file rule refuses it.
        using (var fs = File.Create(a.ToLocal("huge.bin"))) fs.SetLength(2 << 20);
        await a.SyncOnceAsync();
        Assert.Contains("huge.bin", a.Errors.Keys);
        Assert.DoesNotContain((await api.ListAsync(1, "")).Entries, e => e.Name == "huge.bin");
    }

    [Fact]
    public async Task BrokenTransfersContinueWhereTheyStopped()
    {
        // With 64 KiB chunks the 200,000-byte payload takes four requests: three of 65,536 bytes
        // and one of 3,392.
        await using var f = await ServerFixture.StartAsync(s => s.ChunkMax = 64 * 1024);
        var api = await f.SignedInAsync();
        var bytes = new byte[200_000];
        // The fixed seed gives the same payload on every run.
        new Random(7).NextBytes(bytes);
        using var data = new MemoryStream(bytes);

        // The first chunk arrives, then the upload is cut off.
        using var cut = new CancellationTokenSource();
        // Started hands back the server's upload id, which the second call needs to resume.
        string? id = null;
        // The first progress report above zero cancels the token, so the transfer stops after the
        // first chunk.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.UploadAsync(1, "big.bin", data, new()
        {
            Started = u => id = u,
            Progress = new Now<long>(n => { if (n > 0) cut.Cancel(); }),
        }, cut.Token));

        // -1 marks "no report yet", so only the first progress value is kept.
        var from = -1L;
        var done = await api.UploadAsync(1, "big.bin", data, new()
        {
            ResumeUploadId = id,
            Progress = new Now<long>(n => { if (from < 0) from = n; }),
        });
        // The first report is 65,536: the server kept the first chunk and the resumed upload
        // counts from there.
        Assert.Equal(64 * 1024, from);
        // The stored hash matches the hash of the whole payload, so the resumed pieces joined up
        // correctly.
        Assert.Equal(DriveApiClient.Sha256Hex(data), done.Entry!.Hash);

        // A download that already holds the start asks only for the rest.
        using var sink = new MemoryStream();
        // The sink holds the first 1,000 bytes and is positioned after them.
        sink.Write(bytes, 0, 1000);
        var (_, written) = await api.DownloadAsync(1, "big.bin", sink);
        // Only the remaining 199,000 bytes are counted as written.
        Assert.Equal(bytes.Length - 1000, written);
        Assert.Equal(bytes, sink.ToArray());
    }

    /// <summary>Reports on the caller's thread, so the test sees each step as it happens.</summary>
    private sealed class Now<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the delegate directly instead of posting it the way Progress&lt;T&gt; does, so
        /// cancellation and recording happen inside the transfer's own call.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
