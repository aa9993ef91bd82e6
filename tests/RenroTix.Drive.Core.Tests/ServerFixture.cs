/*
 * Builds the server app from settings rooted in a temporary folder for each fixture, with one
 * seeded account and a team role with two folder grants. It starts the server and records its
 * address. Helpers give clients signed in as that account, pick a space, build a SyncEngine over
 * its own LocalIndex, and put or get small text files. Everything made through Own is disposed in
 * reverse order. After that the server is disposed, SQLite pools are cleared and the folder is
 * deleted. Server log lines collect in a queue so that LastCode can read verification codes from
 * them.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;
using RenroTixServer;

namespace RenroTix.Drive.Core.Tests;

/// <summary>
/// The stand-in server on a free 127.0.0.1 port with its own temp data folder, and the Core pieces
/// joined to it as the App joins them (SyncService.Apply). One per test, so tests share nothing.
/// </summary>
public sealed class ServerFixture : IAsyncDisposable
{
    /// <summary>
    /// The account the server is seeded with and the one SignedInAsync logs in as.
    /// </summary>
    public const string Email = "owner@renrotix.test", Password = "correct horse";

    private readonly WebApplication _app;
    /// <summary>
    /// A concurrent queue, because the server logs from its own request threads while a test reads
    /// the lines.
    /// </summary>
    private readonly ConcurrentQueue<string> _log = new();
    /// <summary>
    /// Kept in creation order so disposal can run backwards.
    /// </summary>
    private readonly List<IDisposable> _owned = new();

    public string Dir { get; } = Directory.CreateTempSubdirectory("rtx-online-").FullName;
    public string Url { get; private set; } = "";

    private ServerFixture(Action<ServerSettings>? configure)
    {
        // Defaults for every test: the team role is member, one folder grants upload, edit and
        // delete, and one grants nothing.
        var settings = new ServerSettings
        {
            DataFolder = Path.Combine(Dir, "server"),
            Account = { Email = Email, Password = Password, FullName = "Test Owner" },
            Team =
            {
                Role = "member",
                Folders =
                {
                    new FolderAccess { Path = "Shared", Perms = ["upload", "edit", "delete"] },
                    new FolderAccess { Path = "Reports", Perms = [] },
                },
            },
        };
        // Runs after the defaults, so a test can change any of them before the server is built.
        configure?.Invoke(settings);
        // Port 0 makes the system choose a free port.
        _app = StandIn.Build(["--urls", "http://127.0.0.1:0"], settings, new Logs(_log));
    }

    public static async Task<ServerFixture> StartAsync(Action<ServerSettings>? configure = null)
    {
        var f = new ServerFixture(configure);
        await f._app.StartAsync();
        // Port 0 lets the system pick a free port; Urls then holds the one it picked.
        f.Url = f._app.Urls.First();
        return f;
    }

    /// <summary>
    /// Registered with Own so the fixture disposes it.
    /// </summary>
    public DriveApiClient Client() => Own(new DriveApiClient(Url, "test-pc", "windows"));

    public async Task<DriveApiClient> SignedInAsync()
    {
        var api = Client();
        // The token from LoginAsync is set on the same client, so later calls go out
        // authenticated.
        api.SetToken((await api.LoginAsync(Email, Password)).Token);
        return api;
    }

    /// <summary>
    /// Single throws unless exactly one space has the requested Team flag.
    /// </summary>
    public static async Task<SpaceInfo> SpaceAsync(DriveApiClient api, bool team = false) =>
        (await api.GetSpacesAsync()).Spaces.Single(s => s.Team == team);

    /// <summary>A sync folder of the space on "this PC", with its own index, built as SyncService.Apply builds it.</summary>
    public SyncEngine Engine(DriveApiClient api, SpaceInfo space, string name, out LocalIndex index)
    {
        // Each name gets its own index file under Dir/index and its own sync folder Dir/name, so
        // several engines can run side by side.
        index = Own(new LocalIndex(Path.Combine(Dir, "index", name + ".db")));
        // The space's Access is carried into the engine's options.
        var options = new SyncOptions { ParallelTransfers = 4, Access = space.Access };
        return Own(new SyncEngine(api, space.Id, Path.Combine(Dir, name), index, options));
    }

    public SyncEngine Engine(DriveApiClient api, SpaceInfo space, string name) => Engine(api, space, name, out _);

    /// <summary>The last verification code the server wrote to its log.</summary>
    public string LastCode() => _log.Last(l => l.StartsWith("Verification code")).Split(' ')[^1];

    public static async Task PutAsync(DriveApiClient api, int space, string path, string text)
    {
        using var data = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
        // Default options: no resume id, no progress reporting.
        await api.UploadAsync(space, path, data, new DriveApiClient.UploadOptions());
    }

    public static async Task<string> GetAsync(DriveApiClient api, int space, string path, long? version = null)
    {
        using var sink = new MemoryStream();
        // When version is given it selects that older revision, as the version test uses it.
        await api.DownloadAsync(space, path, sink, null, default, true, version);
        return System.Text.Encoding.UTF8.GetString(sink.ToArray());
    }

    private T Own<T>(T item) where T : IDisposable
    {
        _owned.Add(item);
        return item;
    }

    public async ValueTask DisposeAsync()
    {
        // Engines before their indexes, the server last.
        for (var i = _owned.Count - 1; i >= 0; i--) _owned[i].Dispose();
        await _app.DisposeAsync();
        // Pooled SQLite connections can keep index files open, so they are released before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        // An IOException during deletion is ignored, so cleanup never fails a test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// One object serves as both provider and logger, so every category and every level lands in
    /// the same queue.
    /// </summary>
    private sealed class Logs(ConcurrentQueue<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => lines.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}
