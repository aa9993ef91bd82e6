/*
 * Checks that ProtectedSecretStore keeps values across instances over the same path without plain
 * text in the file. A byte-for-byte copy of the file at another path opens with nothing in it. A
 * file with one flipped bit reads as empty and is replaced by the next Set. Removing an absent key
 * leaves no file behind.
 */
using RenroTix.Drive.Core.Security;
using Xunit;

namespace RenroTix.Drive.Core.Tests;

public sealed class ProtectedSecretStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and no files are
    /// shared.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "rtd-sec-" + Guid.NewGuid().ToString("N"));
    string SecretsFile => Path.Combine(_dir, "secrets.bin");

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public void SecretsRoundTripSealedThroughTheFile()
    {
        var store = new ProtectedSecretStore(SecretsFile);
        store.Set("token", "device-token-abc");
        store.Set("other", "x");
        store.Remove("other");

        // A new instance reads the file again, so these checks come from disk, not from memory.
        var reopened = new ProtectedSecretStore(SecretsFile);
        Assert.Equal("device-token-abc", reopened.Get("token"));
        Assert.Null(reopened.Get("other"));
        // The value is not stored as readable text.
        Assert.DoesNotContain("device-token-abc", File.ReadAllText(SecretsFile));
    }

    [Fact]
    public void ACopyOfTheSecretsFileAloneDoesNotOpen()
    {
        new ProtectedSecretStore(SecretsFile).Set("token", "abc");
        var copy = Path.Combine(_dir, "copy", "secrets.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.Copy(SecretsFile, copy);
        // The same bytes under another path give nothing, so reading depends on more than the
        // file's contents.
        Assert.Null(new ProtectedSecretStore(copy).Get("token"));
    }

    [Fact]
    public void AlteredFileStartsEmptyAndTheNextSetReplacesIt()
    {
        new ProtectedSecretStore(SecretsFile).Set("token", "abc");
        var bytes = File.ReadAllBytes(SecretsFile);
        // Flipping the lowest bit of the last byte is enough to make the file unreadable.
        bytes[^1] ^= 1;
        File.WriteAllBytes(SecretsFile, bytes);

        var store = new ProtectedSecretStore(SecretsFile);
        // The altered file reads as empty instead of throwing.
        Assert.Null(store.Get("token"));
        store.Set("token", "new");
        Assert.Equal("new", new ProtectedSecretStore(SecretsFile).Get("token"));
    }

    [Fact]
    public void RemovingAnAbsentKeyWritesNothing()
    {
        new ProtectedSecretStore(SecretsFile).Remove("token");
        Assert.False(File.Exists(SecretsFile));
    }
}
