using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroTix.Drive.Core.Api;

/// <summary>
/// Client of the RenroTix cloud service. The wire format, which the service (and the stand-in in
/// stubs/RenroTixServer) answers exactly:
///
/// Every request goes to {server}/api/drive/… with the headers X-Device-Name, X-Platform,
/// X-Client-Version (the program's version), Accept-Language, and, once signed in,
/// "Authorization: Bearer {device token}". Bodies are JSON with snake_case names, as the models
/// in Models.cs name them. A refusal is any non-2xx status with the body
/// {"error":{"code":"…","message":"…","fields":{"name":"why"}}}; it becomes ApiException.
///
///   POST login {email,password}               → LoginResult (token, or otp_required + otp_ticket)
///   POST login/verify {ticket,code}           → LoginResult with the token
///   POST login/resend {ticket}                → {} (a new code is sent)
///   POST logout                               → {} (the device token is revoked)
///   GET  app-state                            → AppState
///   GET  spaces                               → SpacesResult
///   GET  spaces/{id}/list?path=               → ListResult (direct children)
///   GET  spaces/{id}/changes?since=&amp;limit=    → ChangesResult (by revision, deletions included)
///   POST spaces/{id}/mkdir {path}             → EntryResult
///   POST spaces/{id}/uploads {path,size,hash,base_hash,mtime,upload_id}
///                                             → UploadStartResult (skipped when the content is there)
///   PUT  spaces/{id}/uploads/{upload}?offset= (raw bytes of one chunk) → ChunkResult
///   POST spaces/{id}/uploads/{upload}/finish  → EntryResult (conflict: kept under another name)
///   GET  spaces/{id}/download?path=&amp;version=  → the bytes; honours "Range: bytes=N-"
///   POST spaces/{id}/move {from,to}           → EntryResult
///   POST spaces/{id}/delete {path}            → EntryResult (the item goes to the trash)
///   GET  spaces/{id}/trash                    → TrashResult
///   POST spaces/{id}/trash/restore {path}     → EntryResult
///   POST spaces/{id}/trash/purge {path}       → {} ("" empties the trash)
///   GET  spaces/{id}/versions?path=           → VersionsResult
///   POST spaces/{id}/versions/{version}/restore → EntryResult
///   GET  spaces/{id}/share?path=              → Share2State
///   POST spaces/{id}/share {path,op,access,duration,download,email,perms,grant} → Share2State
/// </summary>
public sealed class DriveApiClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private string? _token;

    public Uri BaseUri { get; }
    public string Language { get; set; } = "en";
    public bool HasToken => !string.IsNullOrEmpty(_token);

    public DriveApiClient(string server, string deviceName, string platform, HttpMessageHandler? handler = null)
    {
        BaseUri = new Uri(server.TrimEnd('/') + "/");
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = new Uri(BaseUri, "api/drive/");
        _http.Timeout = TimeSpan.FromMinutes(2);
        _http.DefaultRequestHeaders.Add("X-Device-Name", deviceName);
        _http.DefaultRequestHeaders.Add("X-Platform", platform);
        _http.DefaultRequestHeaders.Add("X-Client-Version",
            (Assembly.GetEntryAssembly() ?? typeof(DriveApiClient).Assembly).GetName().Version?.ToString(3) ?? "0.0.0");
    }

    public void SetToken(string? token) => _token = token;

    // ---------- Sign-in ----------

    public Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default) =>
        SendAsync<LoginResult>(HttpMethod.Post, "login", new { email, password }, ct);

    public Task<LoginResult> VerifyCodeAsync(string ticket, string code, CancellationToken ct = default) =>
        SendAsync<LoginResult>(HttpMethod.Post, "login/verify", new { ticket, code }, ct);

    public Task ResendCodeAsync(string ticket, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "login/resend", new { ticket }, ct);

    public Task LogoutAsync(CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "logout", null, ct);

    // ---------- Account ----------

    public Task<AppState> GetAppStateAsync(CancellationToken ct = default) =>
        SendAsync<AppState>(HttpMethod.Get, "app-state", null, ct);

    public Task<SpacesResult> GetSpacesAsync(CancellationToken ct = default) =>
        SendAsync<SpacesResult>(HttpMethod.Get, "spaces", null, ct);

    // ---------- Files ----------

    public Task<ListResult> ListAsync(int space, string path, CancellationToken ct = default) =>
        SendAsync<ListResult>(HttpMethod.Get, $"spaces/{space}/list?path={Q(path)}", null, ct);

    public Task<ChangesResult> ChangesAsync(int space, long since, int limit, CancellationToken ct = default) =>
        SendAsync<ChangesResult>(HttpMethod.Get, $"spaces/{space}/changes?since={since}&limit={limit}", null, ct);

    public Task<EntryResult> MkdirAsync(int space, string path, CancellationToken ct = default) =>
        SendAsync<EntryResult>(HttpMethod.Post, $"spaces/{space}/mkdir", new { path }, ct);

    public Task<EntryResult> MoveAsync(int space, string from, string to, CancellationToken ct = default) =>
        SendAsync<EntryResult>(HttpMethod.Post, $"spaces/{space}/move", new { from, to }, ct);

    /// <summary>Moves the item to the trash.</summary>
    public Task<EntryResult> DeleteAsync(int space, string path, CancellationToken ct = default) =>
        SendAsync<EntryResult>(HttpMethod.Post, $"spaces/{space}/delete", new { path }, ct);

    /// <summary>One by one; answers the items that failed and why.</summary>
    public async Task<List<(string path, string message)>> DeleteManyAsync(int space, IEnumerable<string> paths,
        IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var failed = new List<(string, string)>();
        var done = 0;
        foreach (var path in paths)
        {
            try { await DeleteAsync(space, path, ct); }
            catch (ApiException ex) { failed.Add((path, ex.Message)); }
            progress?.Report(++done);
        }
        return failed;
    }

    public Task<TrashResult> TrashAsync(int space, CancellationToken ct = default) =>
        SendAsync<TrashResult>(HttpMethod.Get, $"spaces/{space}/trash", null, ct);

    public Task<EntryResult> RestoreAsync(int space, string path, CancellationToken ct = default) =>
        SendAsync<EntryResult>(HttpMethod.Post, $"spaces/{space}/trash/restore", new { path }, ct);

    /// <summary>Deletes for good; "" empties the trash.</summary>
    public Task PurgeAsync(int space, string path, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, $"spaces/{space}/trash/purge", new { path }, ct);

    public Task<VersionsResult> VersionsAsync(int space, string path, CancellationToken ct = default) =>
        SendAsync<VersionsResult>(HttpMethod.Get, $"spaces/{space}/versions?path={Q(path)}", null, ct);

    public Task<EntryResult> RestoreVersionAsync(int space, long version, CancellationToken ct = default) =>
        SendAsync<EntryResult>(HttpMethod.Post, $"spaces/{space}/versions/{version}/restore", null, ct);

    // ---------- Sharing ----------

    public Task<Share2State> Share2StateAsync(int space, string path, CancellationToken ct = default) =>
        SendAsync<Share2State>(HttpMethod.Get, $"spaces/{space}/share?path={Q(path)}", null, ct);

    public Task<Share2State> Share2Async(int space, string path, string op, string? access = null,
        string? duration = null, bool? download = null, string? email = null, IEnumerable<string>? perms = null,
        long grant = 0, CancellationToken ct = default) =>
        SendAsync<Share2State>(HttpMethod.Post, $"spaces/{space}/share",
            new { path, op, access, duration, download, email, perms, grant }, ct);

    // ---------- Transfers ----------

    public sealed class UploadOptions
    {
        /// <summary>The cloud hash this edit started from; a different one there is a conflict.</summary>
        public string? BaseHash { get; init; }
        public long Mtime { get; init; }
        public string? ResumeUploadId { get; init; }
        /// <summary>0 = unlimited.</summary>
        public long MaxBytesPerSecond { get; init; }
        /// <summary>Bytes the service holds so far.</summary>
        public IProgress<long>? Progress { get; init; }
        /// <summary>Told the upload id as soon as the service gives it, so it can be resumed.</summary>
        public Action<string>? Started { get; init; }
    }

    /// <summary>Chunked upload of a seekable stream, resumed from what the service already holds.</summary>
    public async Task<EntryResult> UploadAsync(int space, string path, Stream data, UploadOptions options,
        CancellationToken ct = default)
    {
        var size = data.Length;
        var hash = Sha256Hex(data);
        var start = await SendAsync<UploadStartResult>(HttpMethod.Post, $"spaces/{space}/uploads", new
        {
            path, size, hash, base_hash = options.BaseHash, mtime = options.Mtime, upload_id = options.ResumeUploadId,
        }, ct);
        if (start.Skipped || start.UploadId is null)
            return new EntryResult { Entry = start.Entry, Rev = start.Entry?.Rev ?? 0 };
        options.Started?.Invoke(start.UploadId);

        var received = start.Received;
        var buffer = new byte[Math.Max(64 * 1024, start.ChunkMax)];
        data.Seek(received, SeekOrigin.Begin);
        var source = new ThrottledStream(data, options.MaxBytesPerSecond);
        options.Progress?.Report(received);
        while (received < size)
        {
            var n = 0;
            while (n < buffer.Length)
            {
                var r = await source.ReadAsync(buffer.AsMemory(n), ct);
                if (r == 0) break;
                n += r;
            }
            if (n == 0) throw new IOException("The file got shorter while it was being uploaded: " + path);
            using var body = new ByteArrayContent(buffer, 0, n);
            body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            received = (await SendAsync<ChunkResult>(HttpMethod.Put,
                $"spaces/{space}/uploads/{Q(start.UploadId)}?offset={received}", body, ct)).Received;
            options.Progress?.Report(received);
        }
        return await SendAsync<EntryResult>(HttpMethod.Post, $"spaces/{space}/uploads/{Q(start.UploadId)}/finish", null, ct);
    }

    /// <summary>
    /// Writes the file (or a past version of it) to the sink. A seekable sink that already holds
    /// bytes is continued from there unless fromStart. Item1 is the SHA-256 hex of the bytes
    /// written by this call, Item2 their count.
    /// </summary>
    public async Task<(string, long)> DownloadAsync(int space, string path, Stream sink, IProgress<long>? progress = null,
        CancellationToken ct = default, bool fromStart = false, long? version = null)
    {
        var offset = !fromStart && sink.CanSeek ? sink.Length : 0;
        using var req = Request(HttpMethod.Get,
            $"spaces/{space}/download?path={Q(path)}" + (version is { } v ? "&version=" + v : ""), null);
        if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Everything is already here.
        if (res.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            return (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant(), 0);
        await ThrowIfFailed(res, ct);
        if (res.StatusCode != HttpStatusCode.PartialContent) offset = 0;
        if (sink.CanSeek)
        {
            sink.SetLength(offset);
            sink.Seek(offset, SeekOrigin.Begin);
        }
        await using var body = await res.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81920];
        long written = 0;
        int n;
        while ((n = await body.ReadAsync(buffer, ct)) > 0)
        {
            await sink.WriteAsync(buffer.AsMemory(0, n), ct);
            sha.AppendData(buffer, 0, n);
            written += n;
            progress?.Report(offset + written);
        }
        return (Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant(), written);
    }

    /// <summary>SHA-256 hex of a whole seekable stream, left at its start again.</summary>
    public static string Sha256Hex(Stream stream)
    {
        if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
        var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
        return hash;
    }

    // ---------- Plumbing ----------

    private static string Q(string s) => Uri.EscapeDataString(s);

    private HttpRequestMessage Request(HttpMethod method, string path, HttpContent? content)
    {
        var req = new HttpRequestMessage(method, path) { Content = content };
        if (HasToken) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        req.Headers.AcceptLanguage.ParseAdd(Language);
        return req;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var content = body as HttpContent ?? (body is null ? null : JsonContent.Create(body, body.GetType(), options: Json));
        using var req = Request(method, path, content);
        using var res = await _http.SendAsync(req, ct);
        await ThrowIfFailed(res, ct);
        return (await res.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    private static async Task ThrowIfFailed(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode) return;
        var status = (int)res.StatusCode;
        ErrorBody? err = null;
        try { err = (await res.Content.ReadFromJsonAsync<ErrorReply>(Json, ct))?.Error; } catch (JsonException) { }
        throw new ApiException(err?.Code ?? (status == 401 ? "unauthorized" : "http_" + status),
            err?.Message ?? res.ReasonPhrase ?? ("HTTP " + status), status, err?.Fields);
    }

    private sealed class ErrorReply
    {
        public ErrorBody? Error { get; set; }
    }

    private sealed class ErrorBody
    {
        public string? Code { get; set; }
        public string? Message { get; set; }
        public Dictionary<string, JsonElement>? Fields { get; set; }
    }

    public void Dispose() => _http.Dispose();
}
