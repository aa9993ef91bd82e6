/*
 * Plain data classes that System.Text.Json fills from the server's JSON, with each property bound
 * to its key by JsonPropertyName. When a key is missing, the property keeps its initializer, so
 * those defaults decide behaviour for older or partial replies. SpaceAccess is the only class with
 * logic: it turns a member's granted folders into bit flags and answers path questions from them.
 * SpaceInfo.Rights feeds it, falling back to full owner rights when the reply carries no access
 * block.
 */
using System.Text.Json.Serialization;

namespace RenroTix.Drive.Core.Api;

/// <summary>One storage space the account can reach, own or shared by a team.</summary>
public sealed class SpaceInfo
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("quota")] public long Quota { get; set; }
    [JsonPropertyName("used")] public long Used { get; set; }
    [JsonPropertyName("files")] public long Files { get; set; }
    [JsonPropertyName("max_file")] public long MaxFile { get; set; }
    [JsonPropertyName("rev")] public long Rev { get; set; }
    [JsonPropertyName("expires_at")] public string ExpiresAt { get; set; } = "";
    [JsonPropertyName("plan")] public PlanInfo? Plan { get; set; }
    /// <summary>
    /// Defaults to true when the reply has no "can_share" key.
    /// </summary>
    [JsonPropertyName("can_share")] public bool CanShare { get; set; } = true;
    [JsonPropertyName("team")] public bool Team { get; set; }
    [JsonPropertyName("role")] public string Role { get; set; } = "owner";
    [JsonPropertyName("owner_name")] public string OwnerName { get; set; } = "";
    /// <summary>
    /// Null when the reply has no "access" block; the members below read Rights instead, so a
    /// missing block means full rights.
    /// </summary>
    [JsonPropertyName("access")] public SpaceAccess? Access { get; set; }

    /// <summary>The access rights, full owner rights when the server sends none.</summary>
    [JsonIgnore] public SpaceAccess Rights => Access ?? SpaceAccess.Owner;
    /// <summary>
    /// Reads Manage from Rights, so it is true when Access is null, because Owner has Manage set.
    /// </summary>
    [JsonIgnore] public bool Manages => Rights.Manage;
    /// <summary>
    /// Adds the owner only for team spaces with a known owner: Team true, Label "Work", OwnerName
    /// "Team" gives "Work (Team)"; otherwise just Label.
    /// </summary>
    [JsonIgnore] public string DisplayName => Team && OwnerName.Length > 0 ? Label + " (" + OwnerName + ")" : Label;
    /// <summary>
    /// A missing plan counts as one member, so the result is false; Members 3 gives true.
    /// </summary>
    [JsonIgnore] public bool HasTeamPlan => (Plan?.Members ?? 1) > 1;
}

/// <summary>What a member may do in a space: everything, or per granted folder.</summary>
public sealed class SpaceAccess
{
    /// <summary>
    /// Bit flags combined with OR; All is 1|2|4|8 = 15, every right at once.
    /// </summary>
    public const int None = 0;
    public const int View = 1;
    public const int Upload = 2;
    public const int Edit = 4;
    public const int Delete = 8;
    public const int All = 15;

    /// <summary>
    /// One shared instance that Rights returns for every space without an access block, so its
    /// settable properties must not be changed.
    /// </summary>
    public static readonly SpaceAccess Owner = new() { Role = "owner", Full = true, Manage = true };

    [JsonPropertyName("role")] public string Role { get; set; } = "owner";
    /// <summary>
    /// A reply without "full" grants everything, so PermAt returns All and Folders is never read.
    /// </summary>
    [JsonPropertyName("full")] public bool Full { get; set; } = true;
    [JsonPropertyName("folders")] public List<FolderAccess> Folders { get; set; } = new();
    [JsonPropertyName("acl")] public string Acl { get; set; } = "";
    [JsonPropertyName("manage")] public bool Manage { get; set; } = true;

    /// <summary>
    /// Every granted folder gives at least View. Unknown strings add nothing, and repeats are
    /// harmless under OR: ["upload","delete"] gives 1|2|8 = 11.
    /// </summary>
    private static int Bits(IEnumerable<string> perms)
    {
        var bits = View;
        foreach (var p in perms)
            bits |= p switch { "upload" => Upload, "edit" => Edit, "delete" => Delete, _ => 0 };
        return bits;
    }

    /// <summary>The rights at a path, joined over every granted folder that holds it.</summary>
    public int PermAt(string path)
    {
        // Full access ignores the path and the folder list.
        if (Full) return All;
        // Trimming slashes makes "/a/b/" and "a/b" compare equal to a grant stored either way.
        path = path.Trim('/');
        var bits = 0;
        foreach (var folder in Folders)
        {
            var granted = folder.Path.Trim('/');
            // Matches the granted folder or anything under it; the added "/" keeps grant "docs"
            // from matching "docs2". Grants that overlap are OR-ed: "a" with upload and "a/b" with
            // delete give "a/b/c" 1|2|8 = 11. A viewer gets only View whatever the perms list
            // says. A path under no grant gets 0, not even View.
            if (path.Equals(granted, StringComparison.Ordinal) || path.StartsWith(granted + "/", StringComparison.Ordinal))
                bits |= Role == "viewer" ? View : Bits(folder.Perms);
        }
        return bits;
    }

    /// <summary>True when the path lies above a granted folder, so it must be shown to reach it.</summary>
    public bool IsAncestor(string path)
    {
        // With full access every path counts as reachable.
        if (Full) return true;
        path = path.Trim('/');
        return Folders.Any(f =>
        {
            var granted = f.Path.Trim('/');
            // The grant itself is excluded. With grant "a/b/c", the paths "", "a" and "a/b" are
            // true, while "a/b/c" and "a/bx" are false.
            return granted != path && (path.Length == 0 || granted.StartsWith(path + "/", StringComparison.Ordinal));
        });
    }

    /// <summary>
    /// Exact match to a grant only, and always false under full access, where no folder is singled
    /// out.
    /// </summary>
    public bool IsOwnFolder(string path) =>
        !Full && Folders.Any(f => f.Path.Trim('/').Equals(path.Trim('/'), StringComparison.Ordinal));

    /// <summary>
    /// Every requested bit must be present: perms 3 checked against Upload|Edit (6) gives 3&amp;6 =
    /// 2, which is not 6, so false. A right of 0 is always true.
    /// </summary>
    public bool Can(string path, int right) => (PermAt(path) & right) == right;

    /// <summary>
    /// Adding into a folder is judged by the folder's own rights, not by those of the new item.
    /// </summary>
    public bool CanAddIn(string folder) => Can(folder, Upload);

    /// <summary>Never the root, and never a granted folder itself unless access is full.</summary>
    public bool CanChange(string item, int right) =>
        item.Trim('/').Length > 0 && (Full || (!IsOwnFolder(item) && Can(item, right)));
}

/// <summary>One granted folder of a team member and what may be done in it.</summary>
public sealed class FolderAccess
{
    /// <summary>
    /// Compared after trimming slashes at both ends, so leading or trailing slashes here do not
    /// matter.
    /// </summary>
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    /// <summary>
    /// Only "upload", "edit" and "delete" are read by Bits; anything else is ignored.
    /// </summary>
    [JsonPropertyName("perms")] public List<string> Perms { get; set; } = new();
}

public sealed class PlanInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Stays 1 when the key is missing, so HasTeamPlan is false for such a plan.
    /// </summary>
    [JsonPropertyName("members")] public int Members { get; set; } = 1;
}

/// <summary>/app-state: whether this client may run, and what the site wants it to know.</summary>
public sealed class AppState
{
    /// <summary>
    /// Defaults to true, so a reply without "enabled" does not stop the client.
    /// </summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("update_required")] public bool UpdateRequired { get; set; }
    [JsonPropertyName("update_available")] public bool UpdateAvailable { get; set; }
    [JsonPropertyName("latest_version")] public string LatestVersion { get; set; } = "";
    [JsonPropertyName("notice")] public string? Notice { get; set; }
    /// <summary>
    /// Starts as a fresh SiteLinks, so its defaults apply when the reply has no "links" block.
    /// </summary>
    [JsonPropertyName("links")] public SiteLinks Links { get; set; } = new();
}

/// <summary>A file or folder in a space, live or in the trash.</summary>
public sealed class DriveEntry
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("is_dir")] public bool IsDir { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("hash")] public string? Hash { get; set; }
    [JsonPropertyName("mtime")] public long Mtime { get; set; }
    [JsonPropertyName("rev")] public long Rev { get; set; }
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
    [JsonPropertyName("deleted_at")] public string? DeletedAt { get; set; }
}

public sealed class ListResult
{
    [JsonPropertyName("entries")] public List<DriveEntry> Entries { get; set; } = new();
}

public sealed class VersionInfo
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
}

public sealed class VersionsResult
{
    [JsonPropertyName("versions")] public List<VersionInfo> Versions { get; set; } = new();
}

/// <summary>Sign-in answer: a device token, or the ask for a verification code.</summary>
public sealed class LoginResult
{
    /// <summary>
    /// Both Token and OtpTicket are nullable, since a reply may carry either one.
    /// </summary>
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("device_id")] public long DeviceId { get; set; }
    [JsonPropertyName("user")] public LoginUser? User { get; set; }
    [JsonPropertyName("otp_required")] public bool OtpRequired { get; set; }
    [JsonPropertyName("otp_ticket")] public string? OtpTicket { get; set; }
}

public sealed class LoginUser
{
    [JsonPropertyName("full_name")] public string FullName { get; set; } = "";
    [JsonPropertyName("email")] public string Email { get; set; } = "";
}

/// <summary>The sharing of one item: its link, who may open it, and who asks to.</summary>
public sealed class Share2State
{
    [JsonPropertyName("link")] public ShareLink? Link { get; set; }
    /// <summary>False when the plan does not allow sharing.</summary>
    [JsonPropertyName("share")] public bool Share { get; set; }
    [JsonPropertyName("guests")] public ShareGuests Guests { get; set; } = new();
    [JsonPropertyName("requests")] public List<SharePerson> Requests { get; set; } = new();
    [JsonPropertyName("people")] public List<SharePerson> People { get; set; } = new();
}

public sealed class ShareLink
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    /// <summary>
    /// When a key is missing, Access is "restricted", Duration "24h" and Download true.
    /// </summary>
    [JsonPropertyName("access")] public string Access { get; set; } = "restricted";
    [JsonPropertyName("duration")] public string Duration { get; set; } = "24h";
    [JsonPropertyName("download")] public bool Download { get; set; } = true;
    /// <summary>Unix seconds; 0 = no end.</summary>
    [JsonPropertyName("expires")] public long Expires { get; set; }
    [JsonPropertyName("opens")] public int Opens { get; set; }
    [JsonPropertyName("dir")] public bool Dir { get; set; }
}

public sealed class ShareGuests
{
    [JsonPropertyName("used")] public int Used { get; set; }
    [JsonPropertyName("max")] public int Max { get; set; }
}

public sealed class SharePerson
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    /// <summary>invited, active, expired or requested.</summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    /// <summary>Seconds of access left; null = no end.</summary>
    [JsonPropertyName("left")] public long? Left { get; set; }
    [JsonPropertyName("perms")] public List<string> Perms { get; set; } = new();
}

/// <summary>/spaces: plans/spaces plus the app block that gates the client.</summary>
public sealed class SpacesResult
{
    [JsonPropertyName("app")] public AppState? App { get; set; }
    [JsonPropertyName("spaces")] public List<SpaceInfo> Spaces { get; set; } = new();
    /// <summary>
    /// When keys are missing, ChunkMax is 4 * 1024 * 1024 = 4194304, TrashDays is 30 and Versions
    /// is 5.
    /// </summary>
    [JsonPropertyName("chunk_max")] public int ChunkMax { get; set; } = 4 * 1024 * 1024;
    [JsonPropertyName("trash_days")] public int TrashDays { get; set; } = 30;
    [JsonPropertyName("versions")] public int Versions { get; set; } = 5;
    [JsonPropertyName("links")] public SiteLinks Links { get; set; } = new();
}

/// <summary>Every site link on one page, so the site can repoint a page without an app update.</summary>
public sealed class SiteLinks
{
    /// <summary>
    /// Each default is kept only when the reply omits that key; DownloadUrl and StoreUrl default to
    /// empty.
    /// </summary>
    [JsonPropertyName("site")] public string Site { get; set; } = "https://drive-vendor.example";
    [JsonPropertyName("upgrade_url")] public string UpgradeUrl { get; set; } = "https://drive-vendor.example/cloud-storage";
    [JsonPropertyName("web_url")] public string WebUrl { get; set; } = "https://drive-vendor.example/dashboard/cloud";
    [JsonPropertyName("support_url")] public string SupportUrl { get; set; } = "https://drive-vendor.example/dashboard/tickets";
    [JsonPropertyName("privacy_url")] public string PrivacyUrl { get; set; } = "https://drive-vendor.example/privacy";
    [JsonPropertyName("terms_url")] public string TermsUrl { get; set; } = "https://drive-vendor.example/terms";
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("store_url")] public string StoreUrl { get; set; } = "";
}

public sealed class ChangesResult
{
    [JsonPropertyName("entries")] public List<DriveEntry> Entries { get; set; } = new();
    /// <summary>
    /// NextRev and HasMore arrive with each batch of entries.
    /// </summary>
    [JsonPropertyName("next_rev")] public long NextRev { get; set; }
    [JsonPropertyName("has_more")] public bool HasMore { get; set; }

    /// <summary>The space's access map.</summary>
    [JsonPropertyName("acl")] public string? Acl { get; set; }
}

public sealed class EntryResult
{
    [JsonPropertyName("entry")] public DriveEntry? Entry { get; set; }
    [JsonPropertyName("conflict")] public bool Conflict { get; set; }
    [JsonPropertyName("rev")] public long Rev { get; set; }
}

public sealed class TrashResult
{
    [JsonPropertyName("entries")] public List<DriveEntry> Entries { get; set; } = new();
}

public sealed class UploadStartResult
{
    [JsonPropertyName("upload_id")] public string? UploadId { get; set; }
    [JsonPropertyName("received")] public long Received { get; set; }
    [JsonPropertyName("chunk_max")] public int ChunkMax { get; set; }
    /// <summary>
    /// Skipped and Entry come alongside UploadId, which is nullable, so not every reply carries an
    /// upload id.
    /// </summary>
    [JsonPropertyName("skipped")] public bool Skipped { get; set; }
    [JsonPropertyName("entry")] public DriveEntry? Entry { get; set; }
}

public sealed class ChunkResult
{
    [JsonPropertyName("received")] public long Received { get; set; }
}
