// Stand-in for the RenroTix cloud service (not the real one): the settings it runs from, read from
// the "Server" section of appsettings.json, or handed in whole by a test.
using RenroTix.Drive.Core.Api;

namespace RenroTixServer;

public sealed class ServerSettings
{
    /// <summary>Where files and state live; "" = a RenroTixServer folder under the OS temp folder.</summary>
    public string DataFolder { get; set; } = "";
    public AccountSettings Account { get; set; } = new();
    public AppStateSettings App { get; set; } = new();
    /// <summary>Bytes per space, 0 = no limit; live files and the trash count.</summary>
    public long Quota { get; set; } = 10L << 30;
    /// <summary>Largest single file in bytes, 0 = no limit.</summary>
    public long MaxFile { get; set; } = 2L << 30;
    public int ChunkMax { get; set; } = 4 << 20;
    /// <summary>Past versions kept per file.</summary>
    public int Versions { get; set; } = 5;
    /// <summary>People one shared item may have.</summary>
    public int Guests { get; set; } = 5;
    public TeamSettings Team { get; set; } = new();
}

public sealed class AccountSettings
{
    public string Email { get; set; } = "demo@renrotix.test";
    public string Password { get; set; } = "renrotix";
    public string FullName { get; set; } = "Demo User";
    /// <summary>Ask for a verification code after the password; the code goes to the log.</summary>
    public bool AskCode { get; set; }
}

public sealed class AppStateSettings
{
    public bool Enabled { get; set; } = true;
    public string Message { get; set; } = "";
    public string LatestVersion { get; set; } = "1.0.0";
    /// <summary>A client reporting an older X-Client-Version must update.</summary>
    public string MinimumVersion { get; set; } = "0.0.0";
    public string Notice { get; set; } = "";
    public SiteLinks Links { get; set; } = new();
}

/// <summary>The team space and this account's place in it.</summary>
public sealed class TeamSettings
{
    public string Name { get; set; } = "Team";
    public string Owner { get; set; } = "Team owner";
    public int Members { get; set; } = 5;
    public string Role { get; set; } = "member";
    public bool CanShare { get; set; } = true;
    /// <summary>Granted folders (created in the space when missing) and their perms: upload, edit, delete.</summary>
    public List<FolderAccess> Folders { get; set; } = new();
}
