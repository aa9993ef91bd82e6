/*
 * Shows the version history of one file in a space, loaded from the API once the window has
 * opened. LoadAsync puts the live content first, read from the local sync index or else from the
 * remote folder listing, then the earlier versions newest first. Each row's button carries its Row
 * in Tag, and the Restore and Save handlers read the version from there. The _busy flag and the
 * disabled list keep those actions from overlapping, and any failure is shown in the Err text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using RenroTix.Drive.App.Controls;
using RenroTix.Drive.Core.Api;
using RenroTix.Drive.Core.Sync;
using Microsoft.Win32;

namespace RenroTix.Drive.App.Windows;

// Version history for one file: every earlier content (created when a synced file was
// replaced) plus the current one. Restore keeps the current content as a new version, so
// the action is never destructive.
public partial class VersionsWindow : Window
{
    private readonly SpaceInfo _space;
    private readonly string _rel;
    /// <summary>
    /// Set together with disabling the list while a restore or save runs; both handlers return at
    /// once while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Version is null only for the current-version row, which hides Save and Restore through ActionVis.
    /// </summary>
    private sealed record Row(VersionInfo? Version, string Label, string When, string SizeText, bool IsCurrent)
    {
        /// <summary>
        /// When is empty when the remote listing gave no mtime, and then only the size is shown.
        /// </summary>
        public string Meta => When.Length > 0 ? When + " · " + SizeText : SizeText;
        public Visibility CurrentVis => IsCurrent ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ActionVis => IsCurrent ? Visibility.Collapsed : Visibility.Visible;
        public Brush DotBrush => Ui.Brush(IsCurrent ? "Success" : "Border");
    }

    public VersionsWindow(SpaceInfo space, string rel)
    {
        InitializeComponent();
        FlowDirection = L.Flow;
        _space = space;
        _rel = rel;
        Heading.Text = Ui.T("Version history", "سجل الإصدارات");
        // Example: rel "a/b/c.txt" gives "c.txt · Label / a / b", because the part before the last
        // slash becomes a breadcrumb.
        Sub.Text = System.IO.Path.GetFileName(rel) + " · " + space.Label
                   + (rel.Contains('/') ? " / " + rel.Substring(0, rel.LastIndexOf('/')).Replace("/", " / ") : "");
        Empty.Text = L.T("versions.empty");
        // Falls back to 5 when no space listing is loaded.
        RetentionText.Text = L.F("versions.sub", App.S.Spaces?.Versions ?? 5);
        // Loading waits for Loaded because a constructor can't await; LoadAsync catches its own
        // exceptions.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var result = await App.S.Api.VersionsAsync(_space.Id, _rel);
            var rows = new List<Row>();
            // The live content first, so it's clear where you are now.
            var ix = App.S.Sync.IndexFor(_space.Id);
            // An index entry exists only for locally synced spaces, and it supplies the remote
            // mtime and size.
            if (ix?.Get(_rel) is { } entry)
                rows.Add(new Row(null, Ui.T("Current version", "النسخة الحالية"),
                    DateTimeOffset.FromUnixTimeSeconds(entry.RemoteMtime).LocalDateTime.ToString("g"),
                    SyncEngine.FormatSize(entry.RemoteSize), IsCurrent: true));
            else
            {
                // No local index (remote browsing) — size/time from the backend listing.
                var dir = _rel.Contains('/') ? _rel.Substring(0, _rel.LastIndexOf('/')) : "";
                var listing = await App.S.Api.ListAsync(_space.Id, dir);
                if (listing.Entries.FirstOrDefault(e => e.Path == _rel) is { } cur)
                    rows.Add(new Row(null, Ui.T("Current version", "النسخة الحالية"),
                        cur.Mtime > 0 ? DateTimeOffset.FromUnixTimeSeconds(cur.Mtime).LocalDateTime.ToString("g") : "",
                        SyncEngine.FormatSize(cur.Size), IsCurrent: true));
            }

            // CreatedAt values that can't be parsed sort as MinValue, so they go last.
            var past = result.Versions
                .OrderByDescending(v => DateTimeOffset.TryParse(v.CreatedAt, out var t) ? t : DateTimeOffset.MinValue)
                .ToList();
            // Counts down while labelling: with three past versions the newest is "Version 3" and
            // the oldest "Version 1".
            var n = past.Count;
            foreach (var v in past)
            {
                var created = v.CreatedAt;
                // Unparsable timestamps are shown as raw text instead of being dropped.
                rows.Add(new Row(v, Ui.T("Version ", "النسخة ") + (n--),
                    DateTimeOffset.TryParse(created, out var c) ? c.LocalDateTime.ToString("g") : created,
                    SyncEngine.FormatSize(v.Size), IsCurrent: false));
            }

            List.ItemsSource = rows;
            // The count includes the current-version row.
            CountText.Text = Ui.T(rows.Count + " versions", rows.Count + " إصدارات");
            Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { Fail(ex is ApiException ? ex.Message : L.T("err.offline")); }
    }

    private void List_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
    }

    private async void RowRestore_Click(object s, RoutedEventArgs e)
    {
        // The current row has a null Version, so the pattern match rejects it as well as any click
        // that lacks a Row tag.
        if (_busy || (s as System.Windows.Controls.Button)?.Tag is not Row { Version: { } v }) return;
        if (!ConfirmDialog.Ask(Ui.T("The existing version will be kept in version history.",
                                    "ستبقى النسخة الموجودة محفوظة في سجل الإصدارات."),
                Ui.T("Restore this version?", "استعادة هذا الإصدار؟"),
                Ui.T("Restore", "استعادة"))) return;
        _busy = true; List.IsEnabled = false;
        try
        {
            await App.S.Api.RestoreVersionAsync(_space.Id, v.Id);
            // Starts a sync so the local copy picks up the restored content, then reloads so the
            // kept former content appears as a version.
            App.S.Sync.SyncNow();
            await LoadAsync();
        }
        catch (Exception ex) { Fail(ex.Message); }
        finally { _busy = false; List.IsEnabled = true; }
    }

    private async void RowSave_Click(object s, RoutedEventArgs e)
    {
        if (_busy || (s as System.Windows.Controls.Button)?.Tag is not Row { Version: { } v }) return;
        // Example: "report.pdf" with version id 7 suggests "report (version 7).pdf".
        var dlg = new SaveFileDialog { FileName = System.IO.Path.GetFileNameWithoutExtension(_rel) + " (version " + v.Id + ")" + System.IO.Path.GetExtension(_rel) };
        if (dlg.ShowDialog(this) != true) return;
        _busy = true; List.IsEnabled = false;
        try
        {
            // await using disposes the file only after the download has finished writing to it.
            await using var file = System.IO.File.Create(dlg.FileName);
            await App.S.Api.DownloadAsync(_space.Id, _rel, file, null, default, true, v.Id);
        }
        catch (Exception ex) { Fail(ex.Message); }
        finally { _busy = false; List.IsEnabled = true; }
    }

    private void Close_Click(object s, RoutedEventArgs e) => Close();
    private void Fail(string message) { Err.Text = message; Err.Visibility = Visibility.Visible; }
}
