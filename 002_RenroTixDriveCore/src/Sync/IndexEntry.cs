/*
 * Holds what is known about one path on both sides: the remote size, hash, modification time and
 * revision, the local size, write time in ticks and hash, and a pinned flag.
 */
using Microsoft.Data.Sqlite;
namespace RenroTix.Drive.Core.Sync;

public sealed class IndexEntry
{
    public string Path { get; set; } = "";
    public bool IsDir { get; set; }
    public long RemoteSize { get; set; }
    public string? RemoteHash { get; set; }
    public long RemoteMtime { get; set; }
    public long RemoteRev { get; set; }
    public long LocalSize { get; set; }
    public long LocalMtimeTicks { get; set; }
    public string? LocalHash { get; set; }
    public bool Pinned { get; set; }
}
