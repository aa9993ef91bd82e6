/*
 * Appends timestamped lines to one log file, with a private lock serialising concurrent writers.
 * Before each append, a file over 5,000,000 bytes is moved to a ".1" file, replacing any earlier
 * one, so at most two files exist.
 */
using System.Globalization;

namespace RenroTix.Drive.Core;

/// <summary>Logfájl rotációval (5 MB-nál új fájlt kezd).</summary>
public sealed class DriveLog
{
    private readonly string _file;
    private readonly object _lock = new();

    public DriveLog(string? file = null)
    {
        _file = file ?? DriveSettings.LogFile;
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
    }

    public void Write(string line)
    {
        lock (_lock)
        {
            // Any failure in rotation or appending is swallowed, so a call to Write never throws.
            try
            {
                if (File.Exists(_file) && new FileInfo(_file).Length > 5_000_000)
                    File.Move(_file, _file + ".1", true);
                // The timestamp uses local time with the invariant culture, so its format does not
                // depend on the machine's locale.
                File.AppendAllText(_file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
