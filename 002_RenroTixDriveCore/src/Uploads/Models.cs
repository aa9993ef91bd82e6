namespace RenroTix.Drive.Core.Uploads;

/// <summary>Progress of a single upload or sync pass.</summary>
public sealed record UploadProgress(
    string FileName,
    int CompletedFiles,
    int TotalFiles,
    long BytesSent,
    long TotalBytes);

/// <summary>Result of a manual upload pass.</summary>
public sealed record UploadSummary(
    int Files,
    long Bytes,
    int RenamedItems);
