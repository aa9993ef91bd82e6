/*
 * Works out which local folder each cloud space syncs into under one Drive root, and carries out a
 * move of the root's contents into a sub-folder. Plan starts from the current folder map, gives a
 * first-run root to a lone space that has an index, moves any space mapped to the root into a
 * labelled sub-folder once two or more are wanted, and gives missing spaces fresh folders. Unique
 * picks the folder names; MoveRootContents performs one FolderMove through a temporary folder and
 * puts entries back if it fails.
 */
using System.IO;

namespace RenroTix.Drive.Core.Sync;

public static class SpaceLayout
{
    /// <summary>
    /// Each invalid file-name character becomes '_', then spaces and trailing dots are trimmed, so
    /// "a/b. " gives "a_b"; a name left empty falls back to "Cloud space".
    /// </summary>
    public static string SafeName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        name = name.Trim().TrimEnd('.');
        return name.Length == 0 ? "Cloud space" : name;
    }

    public static LayoutPlan Plan(string root, IReadOnlyList<SpaceRef> wanted,
        IReadOnlyDictionary<int, string> current, Func<int, bool> hasIndex)
    {
        root = Norm(root);
        var folders = current.ToDictionary(kv => kv.Key, kv => Norm(kv.Value));
        var migrations = new List<FolderMove>();

        if (folders.Count == 0)
        {
            var withData = wanted.Where(w => hasIndex(w.Id)).ToList();
            // Exactly one space with an index keeps the root, so its existing files stay in place;
            // two or more each get a labelled sub-folder, which may already hold their files but is
            // never one another space took.
            if (withData.Count == 1)
                folders[withData[0].Id] = root;
            else foreach (var w in withData)
                folders[w.Id] = Unique(root, w, folders, true);
        }

        // Taken before migrations, so it lists only spaces without a folder after the first-run
        // assignment.
        var missing = wanted.Where(w => !folders.ContainsKey(w.Id)).ToList();
        // Nothing had an index and one space is wanted: it takes the root and no move is planned.
        if (folders.Count == 0 && wanted.Count == 1)
        {
            folders[wanted[0].Id] = root;
            return new LayoutPlan(folders, migrations);
        }

        // Only with two or more spaces: each one still mapped to the root gets its own folder and
        // a FolderMove from root to that folder.
        if (wanted.Count >= 2)
            foreach (var w in wanted.Where(w => folders.TryGetValue(w.Id, out var f) && Same(f, root)).ToList())
            {
                var target = Unique(root, w, folders, true);
                migrations.Add(new FolderMove(w.Id, root, target));
                folders[w.Id] = target;
            }

        foreach (var w in missing)
            folders[w.Id] = Unique(root, w, folders, false);
        return new LayoutPlan(folders, migrations);
    }

    private static string Unique(string root, SpaceRef w, Dictionary<int, string> taken, bool moving)
    {
        string baseName = SafeName(w.Label.Length > 0 ? w.Label : "Space " + w.Id);
        // Tries "Label", then "Label (2)", "Label (3)"; when another space already holds
        // "root/Team", a space labelled Team gets "root/Team (2)".
        for (int n = 1; ; n++)
        {
            string candidate = Path.Combine(root, n == 1 ? baseName : $"{baseName} ({n})");
            bool clash = taken.Any(kv => kv.Key != w.Id && Same(kv.Value, candidate));
            // Existing non-empty folders are skipped, except for the target of a root move (a
            // root folder of that name moves along into it) and for a space whose files are
            // already there. Another space's folder stays in the root during a move, so a new
            // space must not take one that holds files.
            bool busy = !moving && Directory.Exists(candidate) && Directory.EnumerateFileSystemEntries(candidate).Any();
            if (!clash && !busy) return candidate;
        }
    }

    public static void MoveRootContents(string root, string target, IEnumerable<string> otherSpaceFolders)
    {
        root = Norm(root);
        target = Norm(target);
        // Only a direct child of the root is accepted, because the entries are staged in a folder
        // inside the root and that folder is renamed to the target.
        if (!Same(Path.GetDirectoryName(target) ?? "", root))
            throw new ArgumentException("The target must be a direct sub-folder of the Drive folder.");

        // Folder names of other spaces that sit directly in the root, so their files are not swept
        // into the target.
        var stay = new HashSet<string>(
            otherSpaceFolders.Select(Norm)
                .Where(f => Same(Path.GetDirectoryName(f) ?? "", root))
                .Select(f => Path.GetFileName(f)!),
            StringComparer.OrdinalIgnoreCase);

        // The ".hg-" prefix makes the loop below skip this folder along with any other ".hg-"
        // entries.
        string tmp = Path.Combine(root, ".hg-move-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        var moved = new List<(string from, string to, bool isDir)>();
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(root).ToList())
            {
                string name = Path.GetFileName(entry);
                if (Same(entry, tmp) || stay.Contains(name) || StayInRoot.Contains(name.ToLowerInvariant()) || name.StartsWith(".hg-", StringComparison.Ordinal))
                    continue;
                string to = Path.Combine(tmp, name);
                bool dir = Directory.Exists(entry);
                if (dir) Directory.Move(entry, to); else File.Move(entry, to);
                moved.Add((entry, to, dir));
            }
            // Checked after staging; throwing here sends every staged entry back through the
            // catch.
            if (Directory.Exists(target)) throw new IOException("The folder already exists: " + target);
            Directory.Move(tmp, target);
        }
        catch
        {
            // Entries are put back in reverse order, and each failure is swallowed so the others
            // are still tried; the staging folder is deleted only when empty, and the error is
            // rethrown.
            foreach (var (from, to, dir) in moved.AsEnumerable().Reverse())
            {
                try { if (dir) Directory.Move(to, from); else File.Move(to, from); } catch { }
            }
            try { if (Directory.Exists(tmp) && !Directory.EnumerateFileSystemEntries(tmp).Any()) Directory.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// These names stay in the root and are never moved into the target.
    /// </summary>
    private static readonly string[] StayInRoot = { "desktop.ini", "thumbs.db", ".ds_store" };
    private static string Norm(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    private static bool Same(string a, string b) => string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
}
