namespace RenroTix.Drive.App.Services;

/// <summary>UI-side phase of one chunked upload.</summary>
public enum UploadPhase
{
    /// <summary>
    /// Order runs from queue to finish, with the terminal phases last.
    /// </summary>
    Queued,
    Preparing,
    Uploading,
    Waiting,
    Done,
    Failed,
    Cancelled
}
