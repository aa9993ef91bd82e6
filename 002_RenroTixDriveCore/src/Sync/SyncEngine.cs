namespace RenroTix.Drive.Core.Sync;

public sealed class SyncOptions
{
    public HashSet<string> ExcludedFolders { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int ParallelTransfers { get; set; } = 4;
    /// <summary>
    /// Zero, the default, applies no upload limit if the transfer code treats zero as unthrottled.
    /// </summary>
    public long UploadBytesPerSecond { get; set; }
    public long DownloadBytesPerSecond { get; set; }
    public TimeSpan RemotePollInterval { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan LocalDebounce { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Compared against the number of deletes in one pass; the default is 25.
    /// </summary>
    public int MassDeleteThreshold { get; set; } = 25;
    public Api.SpaceAccess? Access { get; set; }
}

public sealed class SyncProgress
{
    public int QueueLength { get; init; }
    public string? CurrentFile { get; init; }
    public long Done { get; init; }
    public long Total { get; init; }
    public bool Uploading { get; init; }
}

public sealed class SyncActivity
{
    /// <summary>
    /// Set to local time when the entry is created, unless a value is given.
    /// </summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;
    public string Kind { get; init; } = "";
    public string Path { get; init; } = "";
    public string? Detail { get; init; }
}
