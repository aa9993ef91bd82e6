using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroTix.Drive.Core.Sync;

// ---------- Spaces ----------
public sealed record SpaceRef(int Id, string Label);

// Per-space folder move during layout reconciliation.
public sealed record FolderMove(int SpaceId, string From, string To);

/// <summary>
/// Result of reconciling a space tree to folder names: the folder for each space plus the moves to apply.
/// </summary>
public sealed record LayoutPlan(Dictionary<int, string> Folders, List<FolderMove> Moves);
