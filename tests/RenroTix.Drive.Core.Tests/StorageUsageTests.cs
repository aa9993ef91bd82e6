/*
 * Percent floors used/quota to a whole number, caps it at 100 and gives 0 when quota is 0. Level
 * maps below 60 to Green, 60 to 79 to Yellow, and 80 or more to Red.
 */
using Xunit;

namespace RenroTix.Drive.Core.Tests;

public sealed class StorageUsageTests
{
    [Theory]
    [InlineData(599, 1000, 59, UsageLevel.Green)]
    [InlineData(600, 1000, 60, UsageLevel.Yellow)]
    [InlineData(799, 1000, 79, UsageLevel.Yellow)] // floored, not rounded up into Red
    [InlineData(800, 1000, 80, UsageLevel.Red)]
    [InlineData(1500, 1000, 100, UsageLevel.Red)]  // over quota is clamped
    [InlineData(5, 0, 0, UsageLevel.Green)]        // no quota
    public void StorageUsageBands(long used, long quota, int percent, UsageLevel level)
    {
        var p = StorageUsage.Percent(used, quota);
        Assert.Equal(percent, p);
        Assert.Equal(level, StorageUsage.Level(p));
    }
}
