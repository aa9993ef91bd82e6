/*
 * Tests how SpaceAccess turns a member's folder grants into rights. PermAt combines the bit flags
 * of every grant whose folder holds the path. The viewer role is capped at View. IsAncestor is
 * true only strictly above a grant. CanChange needs every requested bit on an item inside a grant.
 * Full access is checked last.
 */
using RenroTix.Drive.Core.Api;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

public sealed class SpaceAccessTests
{
    /// <summary>
    /// Builds a member whose access is neither full nor manage; Perms is copied into a new list for
    /// each grant.
    /// </summary>
    static SpaceAccess Member(string role, params (string path, string[] perms)[] grants) => new()
    {
        Role = role, Full = false, Manage = false,
        Folders = grants.Select(g => new FolderAccess { Path = g.path, Perms = [.. g.perms] }).ToList(),
    };

    /// <summary>
    /// "/media/" has slashes on both ends, so matching must ignore them; "share" is not one of the
    /// rights.
    /// </summary>
    static readonly SpaceAccess Editor = Member("member",
        ("docs", ["upload"]), ("docs/team", ["delete"]), ("/media/", ["edit", "share"]));

    [Theory]
    [InlineData("docs/a.txt", SpaceAccess.View | SpaceAccess.Upload)]
    [InlineData("/docs/team/", SpaceAccess.View | SpaceAccess.Upload | SpaceAccess.Delete)] // grants OR'ed
    [InlineData("docs2/a.txt", SpaceAccess.None)] // "docs" is no prefix of "docs2"
    [InlineData("media", SpaceAccess.View | SpaceAccess.Edit)] // unknown names add nothing
    public void PermAtJoinsTheGrantsThatHoldThePath(string path, int rights) =>
        Assert.Equal(rights, Editor.PermAt(path));

    [Fact]
    public void ViewerGetsViewOnlyWhateverTheFolderLists()
    {
        var viewer = Member("viewer", ("docs", ["upload", "edit", "delete"]));
        Assert.Equal(SpaceAccess.View, viewer.PermAt("docs/a.txt"));
        // Upload is listed, yet a viewer still cannot add items.
        Assert.False(viewer.CanAddIn("docs"));
    }

    [Theory]
    [InlineData("", true)]
    [InlineData("/projects/2024/", true)]
    [InlineData("projects/2024/q1", false)] // the granted folder itself
    [InlineData("projects/2024/q1/x", false)]
    [InlineData("project", false)]
    public void IsAncestorOnlyAboveAGrant(string path, bool above) =>
        Assert.Equal(above, Member("member", ("projects/2024/q1", ["edit"])).IsAncestor(path));

    [Theory]
    [InlineData("docs/a.txt", SpaceAccess.Edit, false)]
    [InlineData("docs/a.txt", SpaceAccess.Upload | SpaceAccess.Delete, true)]
    [InlineData("docs/a.txt", SpaceAccess.Edit | SpaceAccess.Delete, false)] // every bit needed
    [InlineData("docs", SpaceAccess.Delete, false)] // the granted folder itself
    [InlineData("", SpaceAccess.Delete, false)]
    public void CanChangeInsideAGrantOnly(string item, int right, bool allowed) =>
        Assert.Equal(allowed, Member("member", ("docs", ["upload", "delete"])).CanChange(item, right));

    [Fact]
    public void FullAccessIgnoresTheFolderListButNotTheRoot()
    {
        // Full is left at its default, which gives All wherever the path is.
        var owner = new SpaceAccess { Folders = [new FolderAccess { Path = "docs", Perms = [] }] };
        Assert.Equal(SpaceAccess.All, owner.PermAt("elsewhere/x"));
        Assert.True(owner.IsAncestor("docs"));
        Assert.True(owner.CanChange("docs", SpaceAccess.Delete));
        // Even full access cannot change the root itself.
        Assert.False(owner.CanChange("/", SpaceAccess.Delete));
    }
}
