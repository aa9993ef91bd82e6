/*
 * Converts used bytes against a quota into a floored percent clamped to 0–100, with 0 when the
 * quota is not positive. Levels are 80+ Red and 60+ Yellow, so 799/1000 gives 79 and Yellow.
 */
namespace RenroTix.Drive.Core;

public enum UsageLevel { Green, Yellow, Red }

/// <summary>Tárhely-használat sávjai.</summary>
public static class StorageUsage
{
    public static int Percent(long used, long quota) =>
        quota > 0 ? (int)Math.Clamp(Math.Floor(used * 100.0 / quota), 0, 100) : 0;

    public static UsageLevel Level(int percent) => percent switch
    {
        >= 80 => UsageLevel.Red,
        >= 60 => UsageLevel.Yellow,
        _ => UsageLevel.Green
    };
}
