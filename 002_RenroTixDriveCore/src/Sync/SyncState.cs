namespace RenroTix.Drive.Core.Sync;

public enum SyncState { Idle, Syncing, Paused, Offline, Error, NeedsAttention }
