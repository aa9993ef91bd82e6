using System.Net.Http;
using System.Text.Json.Serialization;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.Core.Api;

namespace RenroTix.Drive.App.Services;

/// <summary>Helpers for team spaces.</summary>
public static class Teams
{
    /// <summary>Localised role name ("admin", "member", "viewer", anything else is the owner).</summary>
    public static string RoleName(string role) => role switch
    {
        "admin"  => Ui.T("Admin", "مدير"),
        "member" => Ui.T("Member", "عضو"),
        "viewer" => Ui.T("Viewer", "مشاهد"),
        _        => Ui.T("Owner", "المالك"),
    };

    /// <summary>
    /// Banner shown over a TEAM space — names whose space it is, the user's
    /// role, and whether they see all files or only the folders shared with
    /// them. Empty for a space that is not a team space.
    /// </summary>
    public static string Banner(SpaceInfo sp)
    {
        // Only team spaces get a banner; callers can test the empty string to hide it.
        if (!sp.Team) return "";
        // An empty owner name falls back to "RenroTix" so the sentence never reads "Team space of
        // —".
        var owner = sp.OwnerName.Length > 0 ? sp.OwnerName : "RenroTix";
        return sp.Rights.Full
            ? Ui.T(
                $"Team space of {owner} — you are {RoleName(sp.Role)}: you see all files and manage the team.",
                $"مساحة فريق {owner} — دورك {RoleName(sp.Role)}: ترى كل الملفات وتدير الفريق.")
            : Ui.T(
                $"Team space of {owner} — you are {RoleName(sp.Role)}: you see only the folders shared with you.",
                $"مساحة فريق {owner} — دورك {RoleName(sp.Role)}: ترى فقط المجلدات المشاركة معك.");
    }

    /// <summary>Web Drive — team members and their roles.</summary>
    public static string TeamUrl(SpaceInfo sp) => App.S.Links.WebUrl.TrimEnd('/') + "/" + sp.Id + "/team";

    /// <summary>Web Drive — folder sharing page.</summary>
    public static string SharingUrl(SpaceInfo sp) => App.S.Links.WebUrl.TrimEnd('/') + "/" + sp.Id + "/sharing";

    /// <summary>Human-readable list of what a share lets a person do.</summary>
    public static string PermsText(System.Collections.Generic.IEnumerable<string> perms)
    {
        // View is always listed first because every share grants it, so a "view" entry in the
        // input is skipped to avoid listing it twice.
        var parts = new System.Collections.Generic.List<string> { Ui.T("View", "عرض") };
        foreach (var p in perms)
        {
            if (p == "view") continue;
            // Unknown permission strings are shown as they are rather than dropped, so new server
            // rights still appear.
            parts.Add(p switch
            {
                "upload" => Ui.T("Upload", "رفع"),
                "edit" => Ui.T("Edit", "تعديل"),
                "delete" => Ui.T("Delete", "حذف"),
                _ => p,
            });
        }
        // An empty input yields just "View".
        return string.Join(" · ", parts);
    }
}
