using RenroTix.Drive.Core.Sync;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

public sealed class SpaceLayoutTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "rtd-lay-" + Guid.NewGuid().ToString("N"));
    string Root => Path.Combine(_dir, "Drive");

    public SpaceLayoutTests() => Directory.CreateDirectory(Root);

    public void Dispose() => Directory.Delete(_dir, true);

    string At(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));

    void Files(params string[] rels)
    {
        foreach (var rel in rels)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(At(rel))!);
            File.WriteAllText(At(rel), rel);
        }
    }

    static readonly Dictionary<int, string> NoFolders = new();

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // the one space with data keeps the root and its files
    public void OneSpaceLivesInTheRoot(bool indexed)
    {
        var plan = SpaceLayout.Plan(Root, [new SpaceRef(1, "Personal")], NoFolders, _ => indexed);
        Assert.Equal(Root, plan.Folders[1]);
        Assert.Empty(plan.Moves);
    }

    [Fact]
    public void NewSpacesGetFreeLabelledFolders()
    {
        Files("Photos/old.jpg");
        var plan = SpaceLayout.Plan(Root,
            [new SpaceRef(1, "Team"), new SpaceRef(2, "team"), new SpaceRef(3, ""), new SpaceRef(4, "Photos"), new SpaceRef(5, "a/b")],
            NoFolders, _ => false);

        Assert.Empty(plan.Moves);
        Assert.Equal(At("Team"), plan.Folders[1]);
        Assert.Equal(At("team (2)"), plan.Folders[2]); // names collide whatever their case
        Assert.Equal(At("Space 3"), plan.Folders[3]);
        Assert.Equal(At("Photos (2)"), plan.Folders[4]); // a non-empty folder is not taken
        Assert.Equal(At("a_b"), plan.Folders[5]);
    }

    [Fact]
    public void SpacesWithDataButNoFolderKeepTheirLabelledFolders()
    {
        // Their files are already there, so a non-empty folder of that name is theirs.
        Files("Photos/old.jpg");
        var plan = SpaceLayout.Plan(Root, [new SpaceRef(1, "Personal"), new SpaceRef(4, "Photos"), new SpaceRef(5, "personal")], NoFolders, _ => true);
        Assert.Empty(plan.Moves);
        Assert.Equal(At("Personal"), plan.Folders[1]);
        Assert.Equal(At("Photos"), plan.Folders[4]);
        Assert.Equal(At("personal (2)"), plan.Folders[5]); // two spaces never share a folder
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // no folder saved yet, but the first space's index says the root is its
    public void ASecondSpaceMovesTheFirstOutOfTheRoot(bool mappedBefore)
    {
        // The first space's own "Personal" folder moves along, so the name stays free for it.
        Files("Personal/p.txt");
        var current = mappedBefore ? new Dictionary<int, string> { [1] = Root } : NoFolders;
        var plan = SpaceLayout.Plan(Root, [new SpaceRef(1, "Personal"), new SpaceRef(2, "Team")], current, id => id == 1);

        Assert.Equal([new FolderMove(1, Root, At("Personal"))], plan.Moves);
        Assert.Equal(At("Personal"), plan.Folders[1]);
        Assert.Equal(At("Team"), plan.Folders[2]);
    }

    [Fact]
    public void ASecondSpaceNamedLikeAFolderOfTheFirstLeavesThatFolderWithTheFirst()
    {
        Files("a.txt", "Team/notes.txt");
        var plan = SpaceLayout.Plan(Root, [new SpaceRef(1, "Personal"), new SpaceRef(2, "Team")],
            new Dictionary<int, string> { [1] = Root }, id => id == 1);
        // As SyncService.PrepareFolders runs the moves.
        foreach (var move in plan.Moves)
            SpaceLayout.MoveRootContents(move.From, move.To, plan.Folders.Where(kv => kv.Key != move.SpaceId).Select(kv => kv.Value));

        Assert.True(File.Exists(At("Personal/Team/notes.txt")));
        Assert.True(File.Exists(At("Personal/a.txt")));
        Assert.False(Directory.Exists(plan.Folders[2]) && Directory.EnumerateFileSystemEntries(plan.Folders[2]).Any());
    }

    [Fact]
    public void MoveRootContentsLeavesOtherSpacesAndSystemFilesInTheRoot()
    {
        Files("a.txt", "docs/b.txt", "Personal/p.txt", "Team/t.txt", "desktop.ini", ".hg-keep/x");
        SpaceLayout.MoveRootContents(Root, At("Personal"), [At("Team")]);

        Assert.Equal(["a.txt", "docs", "Personal"], Names(At("Personal")));
        Assert.True(File.Exists(At("Personal/Personal/p.txt")));
        Assert.True(File.Exists(At("Personal/docs/b.txt")));
        Assert.Equal([".hg-keep", "desktop.ini", "Personal", "Team"], Names(Root));
    }

    [Fact]
    public void MoveRootContentsRefusesATargetNotDirectlyInTheRoot()
    {
        Files("a.txt");
        Assert.Throws<ArgumentException>(() => SpaceLayout.MoveRootContents(Root, At("x/Personal"), []));
        Assert.Equal(["a.txt"], Names(Root));
    }

    [Fact]
    public void FailedMovePutsEverythingBack()
    {
        // The target is another space's folder, so it stays in the root and is found to exist
        // once everything else has gone into the temporary folder.
        Files("a.txt", "docs/b.txt", "Team/t.txt");
        Assert.Throws<IOException>(() => SpaceLayout.MoveRootContents(Root, At("Team"), [At("Team")]));
        Assert.Equal(["a.txt", "docs", "Team"], Names(Root));
        Assert.True(File.Exists(At("docs/b.txt")));
    }

    static List<string> Names(string dir) =>
        Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase).ToList()!;
}
