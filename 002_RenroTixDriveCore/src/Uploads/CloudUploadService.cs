/*
 * Uploads local files and folders into a cloud space in two phases. First it walks every chosen
 * source into a flat list in which each folder comes before its contents, rejecting links, files
 * over the per-file limit and totals over the free quota before anything is sent. Then it creates
 * folders and streams files in that list order. Target names are checked against a listing fetched
 * once per remote folder and kept in a shared cache, so a clash with an existing entry or an
 * earlier item gets a " (n)" suffix. Progress reports carry bytes summed across all files.
 */
using System.IO;
using RenroTix.Drive.Core.Api;

namespace RenroTix.Drive.Core.Uploads;

/// <summary>Uploads local files and folders into a cloud space.</summary>
public sealed class CloudUploadService(DriveApiClient api)
{
    private readonly DriveApiClient _api = api;

    /// <summary>
    /// Backslashes become slashes and empty segments are dropped, so "\a//b\" gives "a/b" and an
    /// all-slash or empty path gives "", the space root; "." or ".." segments, or segments holding
    /// NUL or a colon, are rejected rather than resolved.
    /// </summary>
    public static string NormalizeFolder(string path)
    {
        var parts = path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p is "." or ".." || p.IndexOfAny(['\0', ':']) >= 0))
        {
            throw new ArgumentException("Choose a folder within the cloud space.");
        }

        return string.Join('/', parts);
    }

    private static string Join(string parent, string name) => string.IsNullOrEmpty(parent)
        ? name
        : parent + "/" + name;

    public async Task<UploadSummary> UploadAsync(
        SpaceInfo space,
        string folder,
        IEnumerable<string> sources,
        long bytesPerSecond = 0,
        IProgress<UploadProgress>? progress = null,
        CancellationToken ct = default)
    {
        folder = NormalizeFolder(folder);
        var roots = sources.Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Drops any root that lies inside another chosen folder, since walking that folder already
        // covers it; with C:\a and C:\a\b only C:\a stays, and the added separator keeps C:\ab
        // from counting as inside C:\a.
        roots = roots.Where(p => !roots.Any(other =>
            !p.Equals(other, StringComparison.OrdinalIgnoreCase) &&
            Directory.Exists(other) &&
            p.StartsWith(other.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))).ToList();
        if (roots.Count == 0)
        {
            throw new ArgumentException("Choose at least one file or folder.");
        }

        var items = new List<Item>();
        // Depth-first and adds each entry before its children, so a folder always precedes its
        // contents in items; the upload loop depends on this when it reads mapped[parentRel].
        // Children are sorted case-insensitively for a stable order.
        void Walk(string local, string rel)
        {
            ct.ThrowIfCancellationRequested();
            var attrs = File.GetAttributes(local);
            if ((attrs & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Symbolic links are not uploaded: " + Path.GetFileName(local));
            }
            var dir = (attrs & FileAttributes.Directory) != 0;
            var size = dir ? 0 : new FileInfo(local).Length;
            if (!dir && space.MaxFile > 0 && size > space.MaxFile)
            {
                throw new IOException("File exceeds this cloud space's per-file limit: " + Path.GetFileName(local));
            }
            items.Add(new(local, rel, dir, size));
            if (dir)
            {
                foreach (var child in Directory.EnumerateFileSystemEntries(local).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    Walk(child, Join(rel, Path.GetFileName(child)));
                }
            }
        }

        foreach (var root in roots)
        {
            var name = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Drop a file or a named folder, not an entire drive.");
            }
            Walk(root, name);
        }

        var total = items.Sum(i => i.Size);
        // Runs only when Quota is positive; the free space is floored at zero, so a space already
        // over quota rejects any nonzero total.
        if (space.Quota > 0 && total > Math.Max(0, space.Quota - space.Used))
        {
            throw new IOException("There is not enough free space in the selected cloud space.");
        }

        var files = items.Count(i => !i.IsDirectory);
        var completed = 0;
        var renamed = 0;
        long sent = 0;
        var names = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var mapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "" };

        // Recurses up to "" (pre-seeded in created) so ancestors are handled first; an existing
        // folder of the same name is reused, not renamed, and any path handled here is not listed
        // or made again.
        async Task EnsureFolderAsync(string path)
        {
            if (created.Contains(path))
            {
                return;
            }

            var parent = path.Contains('/') ? path[..path.LastIndexOf('/')] : "";
            await EnsureFolderAsync(parent);
            var list = await _api.ListAsync(space.Id, parent, ct);
            var folderName = path[(path.LastIndexOf('/') + 1)..];
            var existing = list.Entries.FirstOrDefault(e => e.Name.Equals(folderName,
                StringComparison.OrdinalIgnoreCase));
            if (existing is not null && !existing.IsDir)
            {
                throw new IOException("The target path contains a file with the same name as a folder: " + folderName);
            }
            if (existing is null)
            {
                await _api.MkdirAsync(space.Id, path, ct);
            }

            created.Add(path);
        }

        await EnsureFolderAsync(folder);
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            var parentRel = item.Relative.Contains('/')
                ? item.Relative[..item.Relative.LastIndexOf('/')]
                : "";
            // A root item goes straight into the target folder; a nested item goes under its
            // parent's remote path as stored in mapped, which may carry a " (n)" suffix.
            var parent = parentRel.Length == 0 ? folder : mapped[parentRel];
            if (!names.TryGetValue(parent, out var used))
            {
                var list = await _api.ListAsync(space.Id, parent, ct);
                names[parent] = used = new HashSet<string>(list.Entries.Select(e => e.Name), StringComparer.OrdinalIgnoreCase);
            }
            var name = Path.GetFileName(item.Local.TrimEnd(Path.DirectorySeparatorChar));
            var ext = item.IsDirectory ? "" : Path.GetExtension(name);
            var stem = item.IsDirectory ? name : Path.GetFileNameWithoutExtension(name);
            // With "report.pdf" and "report (2).pdf" both taken this yields "report (3).pdf";
            // folders use an empty extension, so a folder "v1.2" becomes "v1.2 (2)".
            for (var n = 2; used.Contains(name); n++)
            {
                name = $"{stem} ({n}){ext}";
            }
            if (name != Path.GetFileName(item.Local.TrimEnd(Path.DirectorySeparatorChar))) renamed++;
            used.Add(name);
            var target = Join(parent, name);
            if (item.IsDirectory)
            {
                await _api.MkdirAsync(space.Id, target, ct);
                created.Add(target);
                mapped[item.Relative] = target;
                // The folder was just created, so its name set starts empty and no listing call is
                // needed for its children.
                names[target] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            progress?.Report(new(name, completed, files, sent, total));
            await using var input = new FileStream(item.Local, FileMode.Open, FileAccess.Read,
                FileShare.Read, 1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var previous = sent;
            // Bytes reported during this file are added to the total sent before it; previous is
            // fixed first, so the callback never sees sent after it moves on.
            await _api.UploadAsync(space.Id, target, input, new()
            {
                Mtime = new DateTimeOffset(File.GetLastWriteTimeUtc(item.Local)).ToUnixTimeSeconds(),
                MaxBytesPerSecond = bytesPerSecond,
                Progress = new CallbackProgress<long>(n => progress?.Report(new(name, completed,
                    files, previous + n, total))),
            }, ct);
            // Advances by the size measured during the walk, not by the bytes the upload reports.
            sent += item.Size;
            completed++;
            progress?.Report(new(name, completed, files, sent, total));
        }

        return new(completed, sent, renamed);
    }

    /// <summary>
    /// Forwards each report straight to the delegate on the calling thread.
    /// </summary>
    private sealed class CallbackProgress<T>(Action<T> callback) : IProgress<T>
    {
        public void Report(T value) => callback(value);
    }

    private sealed record Item(string Local, string Relative, bool IsDirectory, long Size);
}
