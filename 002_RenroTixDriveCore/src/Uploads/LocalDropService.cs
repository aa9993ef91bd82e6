/*
 * Copies dropped files and folders into a folder under a local root in two passes. The first pass
 * walks every source depth-first and checks ignore rules, links, per-file size and total free
 * space before anything is written. The second pass recreates each folder and copies each file
 * through a temporary part file that is renamed once complete. Only top-level names are checked
 * for clashes and renamed; nested items follow their parent's final path. Progress is reported per
 * chunk, and a result with file, folder, byte, rename and skip counts is returned.
 */
using System.IO;
namespace RenroTix.Drive.Core.Uploads;

/// <summary>
/// Copies dropped Windows files into a selected cloud space without moving or
/// deleting the user's original local files.
/// </summary>
public static class LocalDropService
{
    /// <summary>
    /// Each file is written under this suffix and renamed at the end, so the final name only ever
    /// appears on a finished copy.
    /// </summary>
    private const string PartSuffix = ".hgpart";

    /// <summary>
    /// A negative freeBytes skips the space check, and a maxFileBytes of zero or less disables the
    /// per-file limit.
    /// </summary>
    public static async Task<LocalDropResult> CopyAsync(string root, string folder,
        IEnumerable<string> sources, Func<string, bool> isIgnored, long freeBytes,
        long maxFileBytes, IProgress<UploadProgress>? progress = null,
        CancellationToken ct = default)
    {
        folder = CloudUploadService.NormalizeFolder(folder);
        root = Path.GetFullPath(root);
        var target = folder.Length == 0 ? root
            : Path.Combine(root, folder.Replace('/', Path.DirectorySeparatorChar));
        // Duplicates are removed case-insensitively, so the same path dropped twice is copied
        // once.
        var roots = sources.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // If a folder and its child were both dropped, the parent covers it.
        roots = roots.Where(p => !roots.Any(o => !p.Equals(o, StringComparison.OrdinalIgnoreCase) &&
            Directory.Exists(o) && IsInside(p, o))).ToList();
        // This also covers an empty sources sequence.
        if (roots.Count == 0)
            throw new ArgumentException("Choose at least one file or folder.");

        var items = new List<Item>();
        int skipped = 0;
        // Recursion adds a folder before its children, so the copy pass always meets a parent
        // before its contents. An ignored folder returns before recursing, so its whole subtree is
        // skipped as well.
        void Collect(string local, string rel)
        {
            ct.ThrowIfCancellationRequested();
            var attrs = File.GetAttributes(local);
            // The link test runs before the directory test, so a linked folder is rejected rather
            // than walked.
            if ((attrs & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Symbolic links are not uploaded: " + Path.GetFileName(local));
            var directory = (attrs & FileAttributes.Directory) != 0;
            // The ignore rule sees the destination path, for example folder "Docs" and relative
            // "A/b.txt" give "Docs/A/b.txt".
            if (isIgnored(Join(folder, rel))) { skipped++; return; }
            long size = directory ? 0 : new System.IO.FileInfo(local).Length;
            if (!directory && maxFileBytes > 0 && size > maxFileBytes)
                throw new IOException("File exceeds this cloud space's per-file limit: " +
                    Path.GetFileName(local));
            items.Add(new Item(local, rel, directory, size));
            if (directory)
                foreach (var child in Directory.EnumerateFileSystemEntries(local)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    Collect(child, rel + "/" + Path.GetFileName(child));
        }
        foreach (var source in roots)
        {
            // Trailing separators are trimmed so "C:\Photos\" yields "Photos", while a drive root
            // like "C:\" yields an empty name.
            string name = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Drop a file or a named folder, not an entire drive.");
            // Copying a folder into itself or a descendant would make the walk reach its own
            // output, so it is refused.
            if (Directory.Exists(source) && (IsInside(target, source) ||
                target.Equals(source, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("A folder can't be uploaded into itself: " + name);
            Collect(source, name);
        }
        // Folders are counted as zero bytes, so this is the byte total of files alone.
        long total = items.Sum(i => i.Size);
        if (freeBytes >= 0 && total > freeBytes)
            throw new IOException("There is not enough free space in the selected cloud space.");
        int fileCount = items.Count(i => !i.IsDirectory);

        Directory.CreateDirectory(target);
        // Names already in the target, compared case-insensitively, are seeded here so dropped
        // items never overwrite them.
        var used = new HashSet<string>(Directory.EnumerateFileSystemEntries(target)
            .Select(Path.GetFileName)!, StringComparer.OrdinalIgnoreCase);
        var mapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<LocalDropFile>();
        int folders = 0, renamed = 0, done = 0;
        long copied = 0;
        var buffer = new byte[1024 * 1024];
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            string parent = item.Relative.Contains('/')
                ? item.Relative[..item.Relative.LastIndexOf('/')] : "";
            string name = Path.GetFileName(item.Local.TrimEnd(Path.DirectorySeparatorChar));
            string targetRel;
            if (parent.Length == 0)
            {
                string ext = item.IsDirectory ? "" : Path.GetExtension(name);
                string baseName = item.IsDirectory ? name : Path.GetFileNameWithoutExtension(name);
                string candidate = name;
                // A name that is taken, or whose part file exists, gets a counter, e.g.
                // "report.pdf" becomes "report (2).pdf", then "report (3).pdf". Folders keep their
                // full name as the base.
                for (int n = 2; used.Contains(candidate) || used.Contains(candidate + PartSuffix); n++)
                    candidate = $"{baseName} ({n}){ext}";
                if (candidate != name) renamed++;
                used.Add(candidate);
                targetRel = Join(folder, candidate);
            }
            else targetRel = mapped[parent] + "/" + name;
            var localTarget = Path.Combine(root,
                targetRel.Replace('/', Path.DirectorySeparatorChar));
            if (item.IsDirectory)
            {
                Directory.CreateDirectory(localTarget);
                // The key is the source-relative path, which is what children compute as their
                // parent.
                mapped[item.Relative] = targetRel;
                folders++;
                continue;
            }
            progress?.Report(new UploadProgress(Path.GetFileName(localTarget), done, fileCount, copied, total));
            string part = localTarget + PartSuffix;
            try
            {
                await using (var input = new FileStream(item.Local, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
                await using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1024 * 1024, FileOptions.Asynchronous))
                    while (true)
                    {
                        int read = await input.ReadAsync(buffer, ct);
                        if (read <= 0) break;
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        copied += read;
                        progress?.Report(new UploadProgress(Path.GetFileName(localTarget),
                            done, fileCount, copied, total));
                    }
                // The write time is set before the rename so the final file keeps the source's
                // modification time.
                File.SetLastWriteTimeUtc(part, File.GetLastWriteTimeUtc(item.Local));
                File.Move(part, localTarget);
            }
            catch
            {
                // On any failure or cancellation only the current part file is removed; files and
                // folders finished earlier stay in place.
                try { File.Delete(part); } catch { }
                throw;
            }
            done++;
            files.Add(new LocalDropFile(targetRel, item.Size));
            progress?.Report(new UploadProgress(Path.GetFileName(localTarget), done, fileCount,
                copied, total));
        }
        return new LocalDropResult(files, folders, total, renamed, skipped);
    }

    private static string Join(string parent, string name) =>
        string.IsNullOrEmpty(parent) ? name : parent + "/" + name;
    /// <summary>
    /// The appended separator stops a sibling with a shared prefix matching, so "C:\AB" is not
    /// inside "C:\A".
    /// </summary>
    private static bool IsInside(string path, string folder) =>
        path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    private sealed record Item(string Local, string Relative, bool IsDirectory, long Size);
}
