// Stand-in for the RenroTix cloud service (not the real one): the one account, its personal and
// team space, files with their revisions, the change feed, uploads, trash, versions and shares,
// kept in one data folder (state.json, blobs/ named by SHA-256, uploads/ in progress).
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenroTix.Drive.Core.Api;

namespace RenroTixServer;

/// <summary>A refusal in the service's error format; Field names the box at fault.</summary>
internal sealed class Refusal(int status, string code, string message, string? field = null) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public string? Field { get; } = field;
}

internal sealed class Drive
{
    private const int PersonalId = 1, TeamId = 2;
    private const StringComparison NoCase = StringComparison.OrdinalIgnoreCase;

    private readonly object _lock = new();
    private readonly ServerSettings _cfg;
    private readonly ILogger _log;
    private readonly string _file, _blobs, _parts;
    private readonly Stored _st;
    private readonly Dictionary<string, Upload> _uploads = new();
    private readonly Dictionary<string, Ticket> _tickets = new();

    public Drive(ServerSettings cfg, ILogger<Drive> log)
    {
        _cfg = cfg;
        _log = log;
        var root = cfg.DataFolder.Length > 0 ? cfg.DataFolder : Path.Combine(Path.GetTempPath(), "RenroTixServer");
        _blobs = Directory.CreateDirectory(Path.Combine(root, "blobs")).FullName;
        _parts = Directory.CreateDirectory(Path.Combine(root, "uploads")).FullName;
        _file = Path.Combine(root, "state.json");
        _st = File.Exists(_file) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(_file))! : new Stored();
        foreach (var id in new[] { PersonalId, TeamId })
            if (_st.Spaces.All(s => s.Id != id)) _st.Spaces.Add(new Space { Id = id });
        // A member reaches nothing in the team space unless the granted folders are there.
        var team = SpaceById(TeamId);
        foreach (var f in cfg.Team.Folders) EnsureFolder(team, Norm(f.Path));
        Save();
        _log.LogInformation("Data in {Folder}; account {Email}", root, cfg.Account.Email);
    }

    // ---------- Sign-in ----------

    public LoginResult Login(string? email, string? password, string device)
    {
        var acc = _cfg.Account;
        if (!string.Equals(email?.Trim(), acc.Email, NoCase) || password != acc.Password)
            throw new Refusal(400, "invalid_credentials", "The e-mail or password is not right.", "password");
        lock (_lock)
        {
            if (!acc.AskCode) return Issue(device);
            var ticket = NewToken();
            SendCode(ticket, device);
            return new LoginResult { OtpRequired = true, OtpTicket = ticket };
        }
    }

    public LoginResult Verify(string? ticket, string? code)
    {
        lock (_lock)
        {
            var t = Pending(ticket);
            if (code?.Trim() != t.Code) throw new Refusal(400, "invalid_code", "This code is not right.", "code");
            _tickets.Remove(ticket!);
            return Issue(t.Device);
        }
    }

    public void Resend(string? ticket)
    {
        lock (_lock) SendCode(ticket!, Pending(ticket).Device);
    }

    public bool SignedIn(string? token)
    {
        lock (_lock) return token is not null && _st.Devices.Any(d => d.Token == token);
    }

    public void Logout(string token)
    {
        lock (_lock)
        {
            _st.Devices.RemoveAll(d => d.Token == token);
            Save();
        }
    }

    private Ticket Pending(string? ticket) =>
        ticket is not null && _tickets.TryGetValue(ticket, out var t) && t.Until > DateTime.UtcNow ? t
            : throw new Refusal(400, "ticket_expired", "The code has run out. Sign in again.", "code");

    private void SendCode(string ticket, string device)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        _tickets[ticket] = new Ticket(code, DateTime.UtcNow.AddMinutes(10), device);
        // A stand-in sends no mail: the code goes to the console.
        _log.LogInformation("Verification code for {Email}: {Code}", _cfg.Account.Email, code);
    }

    private LoginResult Issue(string device)
    {
        var d = new Device { Token = NewToken(), Id = _st.NextId++, Name = device };
        _st.Devices.Add(d);
        Save();
        return new LoginResult
        {
            Token = d.Token, DeviceId = d.Id,
            User = new LoginUser { FullName = _cfg.Account.FullName, Email = _cfg.Account.Email },
        };
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    // ---------- Account ----------

    public AppState AppState(string? clientVersion)
    {
        var app = _cfg.App;
        var client = Ver(clientVersion);
        return new AppState
        {
            Enabled = app.Enabled, Message = app.Message, LatestVersion = app.LatestVersion,
            UpdateAvailable = client < Ver(app.LatestVersion), UpdateRequired = client < Ver(app.MinimumVersion),
            Notice = app.Notice.Length > 0 ? app.Notice : null, Links = app.Links,
        };

        static Version Ver(string? v) => Version.TryParse(v, out var x) ? x : new Version(0, 0, 0);
    }

    public List<SpaceInfo> Spaces()
    {
        lock (_lock) return _st.Spaces.Select(Info).ToList();
    }

    private SpaceInfo Info(Space s)
    {
        var team = s.Id == TeamId;
        var live = s.Nodes.Values.Where(n => !n.Deleted && !n.IsDir).ToList();
        return new SpaceInfo
        {
            Id = s.Id, Label = team ? _cfg.Team.Name : "Personal", Kind = team ? "team" : "personal",
            Quota = _cfg.Quota, Used = Used(s), Files = live.Count, MaxFile = _cfg.MaxFile, Rev = s.Rev,
            Plan = new PlanInfo { Name = team ? "Team" : "Personal", Members = team ? _cfg.Team.Members : 1 },
            CanShare = CanShare(s), Team = team, Role = team ? _cfg.Team.Role : "owner",
            OwnerName = team ? _cfg.Team.Owner : _cfg.Account.FullName, Access = team ? Access(s) : null,
        };
    }

    /// <summary>Live files and the trash count against the quota; past versions do not.</summary>
    private static long Used(Space s) =>
        s.Nodes.Values.Where(n => !n.Deleted && !n.IsDir).Sum(n => n.Size)
        + s.Trash.SelectMany(t => t.Nodes).Where(n => !n.IsDir).Sum(n => n.Size);

    private bool CanShare(Space s) => s.Id != TeamId || _cfg.Team.CanShare;

    /// <summary>The owner has everything in the personal space; the team space follows the grants.</summary>
    private SpaceAccess Access(Space s) => s.Id != TeamId ? SpaceAccess.Owner : new SpaceAccess
    {
        Role = _cfg.Team.Role, Full = false, Manage = false, Folders = _cfg.Team.Folders,
        Acl = _cfg.Team.Role + ":" + string.Join(";", _cfg.Team.Folders.Select(f => f.Path + "=" + string.Join(",", f.Perms))),
    };

    private static void Allow(bool ok)
    {
        if (!ok) throw new Refusal(403, "forbidden", "Your role in this team space does not allow this.");
    }

    private static bool Sees(SpaceAccess a, string path) => a.PermAt(path) != SpaceAccess.None || a.IsAncestor(path);

    // ---------- Files ----------

    public ListResult List(int id, string? path)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var a = Access(s);
            var p = Norm(path);
            if (p.Length > 0 && (Live(s, p) is not { IsDir: true } || !Sees(a, p))) throw NotFound(p);
            return new ListResult
            {
                Entries = s.Nodes.Values
                    .Where(n => !n.Deleted && Parent(n.Path).Equals(p, NoCase) && Sees(a, n.Path))
                    .OrderBy(n => n.Path, StringComparer.OrdinalIgnoreCase).ToList(),
            };
        }
    }

    /// <summary>Every path whose latest revision is past since, deletions included, oldest first.</summary>
    public ChangesResult Changes(int id, long since, int limit)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var a = Access(s);
            var all = s.Nodes.Values.Where(n => n.Rev > since).OrderBy(n => n.Rev).ToList();
            var page = all.Take(Math.Clamp(limit, 1, 1000)).ToList();
            var more = all.Count > page.Count;
            return new ChangesResult
            {
                // What the member may not see is left out, but the cursor still passes it.
                Entries = page.Where(n => Sees(a, n.Path)).ToList(),
                HasMore = more, NextRev = more ? page[^1].Rev : s.Rev, Acl = a.Acl,
            };
        }
    }

    public EntryResult Mkdir(int id, string? path)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var p = Required(path);
            var n = Live(s, p);
            if (n is { IsDir: false }) throw Exists(n);
            if (n is null)
            {
                Allow(Access(s).CanAddIn(Parent(p)));
                EnsureFolder(s, p);
                Save();
            }
            return Result(Live(s, p)!);
        }
    }

    public EntryResult Move(int id, string? from, string? to)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var a = Access(s);
            var f = Required(from);
            var t = Required(to);
            var src = Live(s, f) ?? throw NotFound(f);
            if (t == f) return Result(src);
            var sameName = t.Equals(f, NoCase);
            if (!sameName && Under(t, f)) throw new Refusal(400, "invalid", "A folder can't go inside itself.");
            if (!sameName && Live(s, t) is { } there) throw Exists(there);
            Allow(a.CanChange(f, SpaceAccess.Edit) && (Parent(f).Equals(Parent(t), NoCase)
                || a.CanChange(f, SpaceAccess.Delete) && a.CanAddIn(Parent(t))));
            EnsureFolder(s, Parent(t));
            var moving = Subtree(s, f);
            foreach (var n in moving.OrderByDescending(n => n.Path.Length)) Copy(s, n, n.Path, deleted: true);
            foreach (var n in moving.OrderBy(n => n.Path.Length)) Copy(s, n, t + n.Path[f.Length..]);
            // History and sharing follow the item.
            foreach (var v in s.Versions.Where(v => Under(v.Path, f))) v.Path = t + v.Path[f.Length..];
            foreach (var k in s.Shares.Keys.Where(k => Under(k, f)).ToList())
            {
                s.Shares.Remove(k, out var share);
                s.Shares[t + k[f.Length..]] = share!;
            }
            Save();
            return Result(Live(s, t)!);
        }
    }

    /// <summary>Into the trash, with everything inside it; the same path trashed again replaces the older one.</summary>
    public EntryResult Delete(int id, string? path)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var p = Required(path);
            var n = Live(s, p) ?? throw NotFound(p);
            Allow(Access(s).CanChange(p, SpaceAccess.Delete));
            var nodes = Subtree(s, p);
            s.Trash.RemoveAll(t => t.Top.Path.Equals(n.Path, NoCase));
            s.Trash.Add(new Trashed
            {
                Top = new DriveEntry
                {
                    Path = n.Path, Name = n.Name, IsDir = n.IsDir, Size = nodes.Where(x => !x.IsDir).Sum(x => x.Size),
                    Hash = n.Hash, Mtime = n.Mtime, Rev = n.Rev, Deleted = true, DeletedAt = Stamp(),
                },
                Nodes = nodes,
            });
            DriveEntry gone = n;
            foreach (var x in nodes.OrderByDescending(x => x.Path.Length)) gone = Copy(s, x, x.Path, deleted: true);
            Save();
            return Result(gone);
        }
    }

    // ---------- Uploads ----------

    public sealed record StartBody(string? Path, long Size, string? Hash, string? BaseHash, long Mtime, string? UploadId);

    public UploadStartResult Start(int id, StartBody b)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var a = Access(s);
            var p = Required(b.Path);
            var hash = b.Hash?.ToLowerInvariant() ?? "";
            if (hash.Length != 64 || !hash.All(char.IsAsciiHexDigit) || b.Size < 0)
                throw new Refusal(400, "invalid", "The upload is missing its size or SHA-256.");
            var cur = Live(s, p);
            if (cur is { IsDir: true }) throw Exists(cur);
            Allow(cur is null ? a.CanAddIn(Parent(p)) : a.Can(p, SpaceAccess.Edit));
            if (cur?.Hash == hash) return new UploadStartResult { Skipped = true, Entry = cur };
            if (_cfg.MaxFile > 0 && b.Size > _cfg.MaxFile)
                throw new Refusal(413, "file_too_large", $"Files in this space can be up to {_cfg.MaxFile / 1048576.0:0.#} MB.");
            // The content it replaces becomes a version, which does not count.
            if (_cfg.Quota > 0 && Used(s) - (cur?.Size ?? 0) + b.Size > _cfg.Quota)
                throw new Refusal(413, "quota_exceeded", "There is not enough free space in this cloud space.");
            if (b.UploadId is null || !_uploads.TryGetValue(b.UploadId, out var u)
                || u.Space != id || u.Path != p || u.Size != b.Size || u.Hash != hash)
            {
                u = new Upload(Guid.NewGuid().ToString("N"), id, p, b.Size, hash, b.BaseHash?.ToLowerInvariant(), b.Mtime);
                File.Create(Part(u)).Dispose();
                _uploads[u.Id] = u;
            }
            return new UploadStartResult { UploadId = u.Id, Received = u.Received, ChunkMax = _cfg.ChunkMax };
        }
    }

    public async Task<ChunkResult> ChunkAsync(int id, string upload, long offset, Stream body, CancellationToken ct)
    {
        var u = Known(id, upload);
        if (offset != u.Received) throw new Refusal(409, "offset_mismatch", $"The upload holds {u.Received} bytes so far.");
        await using (var fs = new FileStream(Part(u), FileMode.OpenOrCreate, FileAccess.Write))
        {
            // Bytes of a chunk that broke off count as received, so the client resumes after them.
            fs.SetLength(offset);
            fs.Seek(offset, SeekOrigin.Begin);
            try { await body.CopyToAsync(fs, ct); }
            finally { u.Received = fs.Length; }
        }
        if (u.Received > u.Size)
        {
            lock (_lock) _uploads.Remove(u.Id);
            File.Delete(Part(u));
            throw new Refusal(400, "too_long", "More bytes arrived than the upload announced.");
        }
        return new ChunkResult { Received = u.Received };
    }

    /// <summary>
    /// Checks the bytes against the announced SHA-256 and puts them at the path. When the cloud
    /// copy is no longer the one the edit started from (base_hash), the upload is kept beside it
    /// as a conflicted copy; content that is replaced becomes a version.
    /// </summary>
    public EntryResult Finish(int id, string upload)
    {
        var u = Known(id, upload);
        var part = Part(u);
        string hash;
        using (var fs = File.OpenRead(part)) hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        lock (_lock)
        {
            _uploads.Remove(u.Id);
            var s = SpaceById(id);
            var p = u.Path;
            var cur = Live(s, p);
            if (u.Received != u.Size || hash != u.Hash || cur is { IsDir: true })
            {
                File.Delete(part);
                throw cur is { IsDir: true } ? Exists(cur)
                    : new Refusal(400, "hash_mismatch", "The file arrived damaged. Send it again.");
            }
            var conflict = false;
            if (u.BaseHash is not null && cur is not null && cur.Hash != u.BaseHash && cur.Hash != hash)
            {
                p = ConflictPath(s, p);
                conflict = true;
                cur = null;
            }
            if (File.Exists(Blob(hash))) File.Delete(part);
            else File.Move(part, Blob(hash));
            if (cur?.Hash == hash) return Result(cur);
            if (cur is not null) KeepVersion(s, cur);
            EnsureFolder(s, Parent(p));
            var e = Put(s, p, false, u.Size, hash, u.Mtime);
            Save();
            return Result(e, conflict);
        }
    }

    public string BlobFor(int id, string? path, long? version)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var p = Required(path);
            if (!Sees(Access(s), p)) throw NotFound(p);
            var hash = version is { } v
                ? s.Versions.FirstOrDefault(x => x.Id == v && x.Path.Equals(p, NoCase))?.Hash
                : Live(s, p) is { IsDir: false } n ? n.Hash : null;
            return Blob(hash ?? throw NotFound(p));
        }
    }

    private Upload Known(int id, string upload)
    {
        lock (_lock)
            return _uploads.TryGetValue(upload, out var u) && u.Space == id ? u
                : throw new Refusal(404, "not_found", "This upload is not known. Start it again.");
    }

    private string Part(Upload u) => Path.Combine(_parts, u.Id);
    private string Blob(string hash) => Path.Combine(_blobs, hash);

    private static string ConflictPath(Space s, string p)
    {
        var dir = Parent(p);
        var stem = Path.GetFileNameWithoutExtension(p);
        var ext = Path.GetExtension(p);
        for (var n = 1; ; n++)
        {
            var name = $"{stem} (conflicted copy{(n > 1 ? " " + n : "")}){ext}";
            var c = dir.Length > 0 ? dir + "/" + name : name;
            if (Live(s, c) is null) return c;
        }
    }

    // ---------- Trash and versions ----------

    public TrashResult Trash(int id)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var a = Access(s);
            return new TrashResult { Entries = s.Trash.Select(t => t.Top).Where(e => Sees(a, e.Path)).ToList() };
        }
    }

    public EntryResult Restore(int id, string? path)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var p = Required(path);
            var t = s.Trash.FirstOrDefault(x => x.Top.Path.Equals(p, NoCase)) ?? throw NotFound(p);
            if (Live(s, t.Top.Path) is { } there) throw Exists(there);
            Allow(Access(s).CanAddIn(Parent(t.Top.Path)));
            EnsureFolder(s, Parent(t.Top.Path));
            foreach (var n in t.Nodes.OrderBy(n => n.Path.Length)) Copy(s, n, n.Path);
            s.Trash.Remove(t);
            Save();
            return Result(Live(s, t.Top.Path)!);
        }
    }

    /// <summary>Deletes for good; "" empties what the member may delete.</summary>
    public void Purge(int id, string? path)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var a = Access(s);
            var p = Norm(path);
            if (p.Length > 0)
            {
                var t = s.Trash.FirstOrDefault(x => x.Top.Path.Equals(p, NoCase)) ?? throw NotFound(p);
                Allow(a.CanChange(p, SpaceAccess.Delete));
                s.Trash.Remove(t);
            }
            else s.Trash.RemoveAll(t => a.CanChange(t.Top.Path, SpaceAccess.Delete));
            Save();
        }
    }

    public VersionsResult Versions(int id, string? path)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var p = Required(path);
            if (!Sees(Access(s), p)) throw NotFound(p);
            return new VersionsResult
            {
                Versions = s.Versions.Where(v => v.Path.Equals(p, NoCase)).OrderByDescending(v => v.Id)
                    .Select(v => new VersionInfo { Id = v.Id, CreatedAt = v.CreatedAt, Size = v.Size }).ToList(),
            };
        }
    }

    /// <summary>The version becomes the file again; what was there is kept as a version.</summary>
    public EntryResult RestoreVersion(int id, long version)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var v = s.Versions.FirstOrDefault(x => x.Id == version)
                    ?? throw new Refusal(404, "not_found", "This version is no longer kept.");
            var cur = Live(s, v.Path);
            if (cur is { IsDir: true }) throw Exists(cur);
            Allow(cur is null ? Access(s).CanAddIn(Parent(v.Path)) : Access(s).Can(v.Path, SpaceAccess.Edit));
            if (cur?.Hash == v.Hash) return Result(cur);
            if (cur is not null) KeepVersion(s, cur);
            EnsureFolder(s, Parent(v.Path));
            var e = Put(s, v.Path, false, v.Size, v.Hash, 0);
            Save();
            return Result(e);
        }
    }

    private void KeepVersion(Space s, DriveEntry cur)
    {
        s.Versions.Add(new PastVersion { Id = _st.NextId++, Path = cur.Path, Hash = cur.Hash!, Size = cur.Size, CreatedAt = Stamp() });
        var mine = s.Versions.Where(v => v.Path.Equals(cur.Path, NoCase)).ToList();
        foreach (var old in mine.Take(Math.Max(0, mine.Count - _cfg.Versions))) s.Versions.Remove(old);
    }

    // ---------- Sharing ----------

    public sealed record ShareBody(string? Path, string? Op, string? Access, string? Duration, bool? Download,
        string? Email, List<string>? Perms, long Grant);

    public Share2State ShareState(int id, string? path, string site)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var p = Required(path);
            return State(s, p, Shown(s, p), site);
        }
    }

    public Share2State Share(int id, ShareBody b, string site)
    {
        lock (_lock)
        {
            var s = SpaceById(id);
            var p = Required(b.Path);
            var n = Shown(s, p);
            if (!CanShare(s)) throw new Refusal(403, "sharing_disabled", "Sharing is not available on this plan.");
            var sh = s.Shares.GetValueOrDefault(p);
            if (sh is null && b.Op is "create" or "invite")
                s.Shares[p] = sh = new ShareRec { Token = NewToken()[..16] };
            if (sh is null) throw new Refusal(404, "not_found", "This item has no link yet.");
            var perms = n.IsDir ? (b.Perms ?? []).Where(x => x is "upload" or "edit" or "delete").ToList() : [];
            switch (b.Op)
            {
                case "create":
                    break;
                case "access":
                    var wasPublic = sh.Access == "public";
                    if (b.Access is not null)
                        sh.Access = b.Access is "public" or "restricted" ? b.Access
                            : throw new Refusal(400, "invalid", "Choose who can open the link.", "access");
                    if (b.Duration is not null) sh.Duration = Checked(b.Duration);
                    if (b.Download is { } d) sh.Download = d;
                    // The link's time starts when it turns public or gets a new duration.
                    if (sh.Access != "public") sh.Expires = 0;
                    else if (!wasPublic || b.Duration is not null) sh.Expires = Ends(sh.Duration);
                    break;
                case "invite":
                    var mail = b.Email?.Trim() ?? "";
                    if (!mail.Contains('@')) throw new Refusal(400, "invalid", "Enter an e-mail address.", "email");
                    var g = sh.People.FirstOrDefault(x => x.Email.Equals(mail, NoCase));
                    if (g is null)
                    {
                        Room(sh);
                        sh.People.Add(g = new Guest { Id = _st.NextId++, Email = mail });
                    }
                    g.Duration = Checked(b.Duration ?? g.Duration);
                    g.Perms = perms;
                    sh.Requests.RemoveAll(r => r.Email.Equals(mail, NoCase));
                    break;
                case "approve":
                    var asked = Find(sh.Requests, b.Grant);
                    Room(sh);
                    sh.Requests.Remove(asked);
                    asked.Perms = perms;
                    Begin(asked, b.Duration);
                    sh.People.Add(asked);
                    break;
                case "deny":
                    sh.Requests.Remove(Find(sh.Requests, b.Grant));
                    break;
                case "extend":
                    Begin(Find(sh.People, b.Grant), b.Duration);
                    break;
                case "revoke":
                    sh.People.Remove(Find(sh.People, b.Grant));
                    break;
                default:
                    throw new Refusal(400, "invalid", "Unknown share operation: " + b.Op);
            }
            Save();
            return State(s, p, n, site);
        }
    }

    /// <summary>
    /// Someone opens a link: counted; a public link in its time, or a guest in theirs, gets the
    /// item (an invited guest's time starts now); anyone else with an e-mail asks the owner.
    /// Answers the blob (null for a folder, then the text lists it) and the name.
    /// </summary>
    public (string? blob, string text, bool download) Open(string token, string? email, string? message)
    {
        lock (_lock)
        {
            var (s, p, sh) = _st.Spaces.SelectMany(s => s.Shares.Select(kv => (s, p: kv.Key, sh: kv.Value)))
                .FirstOrDefault(x => x.sh.Token == token);
            if (sh is null || Live(s, p) is not { } n) throw new Refusal(404, "not_found", "This link does not exist.");
            sh.Opens++;
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var g = email is null ? null : sh.People.FirstOrDefault(x => x.Email.Equals(email, NoCase));
            if (g is { Started: 0 }) Begin(g, null);
            var let = g is not null && (g.Ends == 0 || g.Ends > now)
                      || sh.Access == "public" && (sh.Expires == 0 || sh.Expires > now);
            if (!let && g is null && email?.Contains('@') == true && !sh.Requests.Any(r => r.Email.Equals(email, NoCase)))
                sh.Requests.Add(new Guest { Id = _st.NextId++, Email = email, Message = message ?? "" });
            Save();
            if (!let) throw new Refusal(403, "restricted", email is null ? "Ask the owner for access." : "Your request went to the owner.");
            return n.IsDir
                ? (null, string.Join('\n', Subtree(s, p).Where(x => !x.IsDir).Select(x => x.Path[p.Length..].TrimStart('/'))), false)
                : (Blob(n.Hash!), n.Name, sh.Download);
        }
    }

    private Share2State State(Space s, string p, DriveEntry n, string site)
    {
        var sh = s.Shares.GetValueOrDefault(p);
        return new Share2State
        {
            Share = CanShare(s),
            Link = sh is null ? null : new ShareLink
            {
                Url = site + "/s/" + sh.Token, Access = sh.Access, Duration = sh.Duration, Download = sh.Download,
                Expires = sh.Expires, Opens = sh.Opens, Dir = n.IsDir,
            },
            Guests = new ShareGuests { Used = sh?.People.Count ?? 0, Max = _cfg.Guests },
            Requests = sh?.Requests.Select(g => Person(g, true)).ToList() ?? [],
            People = sh?.People.Select(g => Person(g, false)).ToList() ?? [],
        };
    }

    private static SharePerson Person(Guest g, bool asked)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var status = asked ? "requested" : g.Started == 0 ? "invited" : g.Ends > 0 && g.Ends <= now ? "expired" : "active";
        return new SharePerson
        {
            Id = g.Id, Email = g.Email, Message = g.Message, Status = status, Perms = g.Perms,
            Left = status == "active" && g.Ends > 0 ? g.Ends - now : status == "expired" ? 0 : null,
        };
    }

    private DriveEntry Shown(Space s, string p) =>
        Live(s, p) is { } n && Sees(Access(s), p) ? n : throw NotFound(p);

    private void Room(ShareRec sh)
    {
        if (sh.People.Count >= _cfg.Guests)
            throw new Refusal(400, "guests_full", $"An item can be shared with {_cfg.Guests} people at most.", "email");
    }

    private static Guest Find(List<Guest> list, long id) =>
        list.FirstOrDefault(g => g.Id == id) ?? throw new Refusal(404, "not_found", "This person is no longer on the list.");

    private static void Begin(Guest g, string? duration)
    {
        g.Duration = Checked(duration ?? g.Duration);
        g.Started = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        g.Ends = Ends(g.Duration);
    }

    private static string Checked(string duration) => duration is "24h" or "7d" or "forever" ? duration
        : throw new Refusal(400, "invalid", "Choose 24 hours, 7 days or no end.", "duration");

    /// <summary>Unix seconds when a duration started now runs out; 0 = no end.</summary>
    private static long Ends(string duration) => duration switch
    {
        "24h" => DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeSeconds(),
        "7d" => DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds(),
        _ => 0,
    };

    // ---------- The tree ----------

    private Space SpaceById(int id) =>
        _st.Spaces.FirstOrDefault(s => s.Id == id) ?? throw new Refusal(404, "not_found", "This cloud space does not exist.");

    private static string Norm(string? path)
    {
        var parts = (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p is "." or ".." || p.IndexOfAny(['\0', ':']) >= 0))
            throw new Refusal(400, "invalid", "This name can't be used in the cloud.");
        return string.Join('/', parts);
    }

    private static string Required(string? path) =>
        Norm(path) is { Length: > 0 } p ? p : throw new Refusal(400, "invalid", "Choose an item, not the whole space.");

    private static string Parent(string p) => p.Contains('/') ? p[..p.LastIndexOf('/')] : "";
    private static bool Under(string p, string top) => p.Equals(top, NoCase) || p.StartsWith(top + "/", NoCase);
    private static DriveEntry? Live(Space s, string p) => s.Nodes.TryGetValue(p, out var n) && !n.Deleted ? n : null;
    private static List<DriveEntry> Subtree(Space s, string p) => s.Nodes.Values.Where(n => !n.Deleted && Under(n.Path, p)).ToList();
    private static string Stamp() => DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture);
    private static EntryResult Result(DriveEntry e, bool conflict = false) => new() { Entry = e, Conflict = conflict, Rev = e.Rev };
    private static Refusal NotFound(string p) => new(404, "not_found", "Not in the cloud: " + p);
    private static Refusal Exists(DriveEntry n) => new(409, "exists", "Something named " + n.Name + " is already there.");

    /// <summary>A new revision of the path. Stored entries are never changed in place, so answers can hold them.</summary>
    private static DriveEntry Put(Space s, string path, bool dir, long size = 0, string? hash = null, long mtime = 0, bool deleted = false)
    {
        var e = new DriveEntry
        {
            Path = path, Name = path[(path.LastIndexOf('/') + 1)..], IsDir = dir, Size = size, Hash = hash,
            Mtime = mtime > 0 ? mtime : DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Rev = ++s.Rev, Deleted = deleted,
        };
        s.Nodes[path] = e;
        return e;
    }

    private static DriveEntry Copy(Space s, DriveEntry n, string path, bool deleted = false) =>
        Put(s, path, n.IsDir, n.Size, n.Hash, n.Mtime, deleted);

    private static void EnsureFolder(Space s, string dir)
    {
        if (dir.Length == 0) return;
        var n = Live(s, dir);
        if (n is { IsDir: true }) return;
        if (n is not null) throw Exists(n);
        EnsureFolder(s, Parent(dir));
        Put(s, dir, true);
    }

    /// <summary>Writes the state, then drops content that no live file, trash item or version holds.</summary>
    private void Save()
    {
        File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_st));
        File.Move(_file + ".tmp", _file, overwrite: true);
        var kept = _st.Spaces.SelectMany(s => s.Nodes.Values.Where(n => !n.Deleted).Select(n => n.Hash)
            .Concat(s.Trash.SelectMany(t => t.Nodes).Select(n => n.Hash))
            .Concat(s.Versions.Select(v => v.Hash))).ToHashSet();
        foreach (var f in Directory.EnumerateFiles(_blobs))
            if (!kept.Contains(Path.GetFileName(f)))
                try { File.Delete(f); } catch (IOException) { /* still being read; the next save drops it */ }
    }

    // ---------- What state.json holds ----------

    private sealed class Stored
    {
        public long NextId { get; set; } = 1;
        public List<Device> Devices { get; set; } = new();
        public List<Space> Spaces { get; set; } = new();
    }

    private sealed class Device
    {
        public string Token { get; set; } = "";
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    private sealed class Space
    {
        public int Id { get; set; }
        public long Rev { get; set; }
        /// <summary>Every path ever used, at its latest revision, live or deleted.</summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, DriveEntry> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<Trashed> Trash { get; set; } = new();
        public List<PastVersion> Versions { get; set; } = new();
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, ShareRec> Shares { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class Trashed
    {
        /// <summary>What the trash list shows; a folder's size is that of the files in it.</summary>
        public DriveEntry Top { get; set; } = new();
        public List<DriveEntry> Nodes { get; set; } = new();
    }

    private sealed class PastVersion
    {
        public long Id { get; set; }
        public string Path { get; set; } = "";
        public string Hash { get; set; } = "";
        public long Size { get; set; }
        public string CreatedAt { get; set; } = "";
    }

    private sealed class ShareRec
    {
        public string Token { get; set; } = "";
        public string Access { get; set; } = "restricted";
        public string Duration { get; set; } = "24h";
        public bool Download { get; set; } = true;
        public long Expires { get; set; }
        public int Opens { get; set; }
        public List<Guest> People { get; set; } = new();
        public List<Guest> Requests { get; set; } = new();
    }

    private sealed class Guest
    {
        public long Id { get; set; }
        public string Email { get; set; } = "";
        public string Message { get; set; } = "";
        public List<string> Perms { get; set; } = new();
        public string Duration { get; set; } = "24h";
        /// <summary>Unix seconds their time started, 0 = not opened yet.</summary>
        public long Started { get; set; }
        /// <summary>Unix seconds their time ends, 0 = no end.</summary>
        public long Ends { get; set; }
    }

    private sealed record Upload(string Id, int Space, string Path, long Size, string Hash, string? BaseHash, long Mtime)
    {
        public long Received { get; set; }
    }

    private sealed record Ticket(string Code, DateTime Until, string Device);
}
