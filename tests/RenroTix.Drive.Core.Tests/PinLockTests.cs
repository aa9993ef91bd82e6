using System.Text.Json.Nodes;
using RenroTix.Drive.Core.Security;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

/// <summary>
/// PinLock over the real secrets file. Each Set or Verify that hashes costs 600,000 PBKDF2
/// rounds, so the tests make as few of them as the rule allows.
/// </summary>
public sealed class PinLockTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "rtd-pin-" + Guid.NewGuid().ToString("N"));
    string SecretsFile => Path.Combine(_dir, "secrets.bin");

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    // A restart is a new store and a new lock over the same file, as AppServices builds them.
    PinLock Restart() => new(new ProtectedSecretStore(SecretsFile));

    [Fact]
    public void SetVerifyAndClearSurviveARestart()
    {
        var pin = Restart();
        Assert.True(pin.Verify("0000")); // no PIN yet: every attempt passes
        pin.Set("2468");
        Assert.False(pin.Verify("1357"));

        var again = Restart();
        Assert.True(again.IsEnabled);
        Assert.Equal(1, again.FailedAttempts);
        Assert.True(again.Verify("2468"));
        // The success is saved too, so the cleared counter is what the next start sees.
        Assert.Equal(0, Restart().FailedAttempts);

        again.Clear();
        Assert.False(Restart().IsEnabled);
    }

    [Fact]
    public void FifthMissLocksFor30SecondsAndTheRightPinWaitsToo()
    {
        var pin = Restart();
        pin.Set("2468");
        for (var i = 0; i < 4; i++) Assert.False(pin.Verify("1111"));
        Assert.Equal(TimeSpan.Zero, pin.LockedFor);
        Assert.False(pin.Verify("1111"));

        var again = Restart();
        Assert.InRange(again.LockedFor.TotalSeconds, 28, 30);
        // While locked even the right PIN is refused, and the refusal is not counted.
        Assert.False(again.Verify("2468"));
        Assert.Equal(5, again.FailedAttempts);
    }

    [Theory]
    [InlineData(10, 1920)] // the eleventh miss: 30 * 2^6
    [InlineData(11, 3600)] // the twelfth: 3840 is past the one-hour cap
    public void BackoffDoublesUpToAnHour(int missesBefore, int waitSeconds)
    {
        var store = new ProtectedSecretStore(SecretsFile);
        new PinLock(store).Set("2468");
        // Earlier misses are written into the stored record rather than made one by one, each of
        // which would wait out its lock.
        var rec = JsonNode.Parse(store.Get("pinlock")!)!;
        rec["Failed"] = missesBefore;
        rec["LockedUntil"] = 0;
        store.Set("pinlock", rec.ToJsonString());

        var pin = Restart();
        Assert.False(pin.Verify("1111"));
        Assert.InRange(pin.LockedFor.TotalSeconds, waitSeconds - 2, waitSeconds);
    }

    [Theory]
    [InlineData("1234", true)]
    [InlineData("123456789012", true)]
    [InlineData("123", false)]
    [InlineData("1234567890123", false)]
    [InlineData("12a4", false)]
    public void PinIsFourToTwelveDigits(string pin, bool valid)
    {
        Assert.Equal(valid, PinLock.IsValidPin(pin));
        if (!valid) Assert.Throws<ArgumentException>(() => Restart().Set(pin));
    }
}
