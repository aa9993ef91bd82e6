namespace RenroTix.Drive.Core.Uploads;

/// <summary>One file of a local drop.</summary>
public sealed record LocalDropFile(string RelativePath, long Size);

/// <summary>Outcome of a local drop.</summary>
public sealed record LocalDropResult(IReadOnlyList<LocalDropFile> Files,
    int Folders, long Bytes, int Renamed, int Skipped);
