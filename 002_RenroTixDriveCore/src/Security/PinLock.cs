using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

// A PIN guarding the local session. Five failed attempts start an exponential
// backoff (30 s doubling) capped at an hour — a wrong guess is cheap to make
// and expensive to repeat, while the legitimate owner is never locked out for
// long.

namespace RenroTix.Drive.Core.Security;

/// <summary>
/// With no PIN set, the record is null and every Verify succeeds.
/// </summary>
public sealed class PinLock
{
    const string Key = "pinlock";
    const int Iterations = 600_000;

    private readonly ISecretStore _store;
    private Record? _rec;

    public PinLock(ISecretStore store)
    {
        _store = store;
        var s = _store.Get(Key);
        // A stored record that fails to parse is treated as no PIN at all.
        if (s != null) try { _rec = System.Text.Json.JsonSerializer.Deserialize<Record>(s); } catch { _rec = null; }
    }

    public bool IsEnabled => _rec != null;
    public int FailedAttempts => _rec?.Failed ?? 0;

    /// <summary>How long the next attempt must wait (zero when free).</summary>
    public TimeSpan LockedFor =>
        _rec == null ? TimeSpan.Zero
        : TimeSpan.FromSeconds(Math.Max(0, _rec.LockedUntil - DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

    public static bool IsValidPin(string pin) => pin.Length is >= 4 and <= 12 && pin.All(char.IsDigit);

    public void Set(string pin)
    {
        if (!IsValidPin(pin)) throw new ArgumentException("PIN must be 4 to 12 digits.");
        var salt = RandomNumberGenerator.GetBytes(16);
        _rec = new Record
        {
            Salt = Convert.ToBase64String(salt),
            Hash = Convert.ToBase64String(Derive(pin, salt, Iterations)),
            Iterations = Iterations, Failed = 0, LockedUntil = 0, MinLength = 4,
        };
        Save();
    }

    public void Clear() { _rec = null; _store.Remove(Key); }

    /// <summary>True when a session may start. Counts failures and backs off.</summary>
    public bool Verify(string pin)
    {
        if (_rec == null) return true;
        // During a lockout the PIN is not hashed and no failure is counted, so attempts made while
        // waiting do not lengthen the wait.
        if (LockedFor > TimeSpan.Zero) return false;
        var salt = Convert.FromBase64String(_rec.Salt);
        // FixedTimeEquals takes the same time wherever the bytes differ.
        var ok = CryptographicOperations.FixedTimeEquals(
            Derive(pin, salt, _rec.Iterations), Convert.FromBase64String(_rec.Hash));
        if (ok)
        {
            _rec.Failed = 0;
            _rec.LockedUntil = 0;
        }
        else
        {
            _rec.Failed++;
            // The fifth miss waits 30 s, the sixth 60 s and the eleventh 1920 s. From the twelfth
            // miss on, 30·128 = 3840 exceeds the cap, so the wait is 3600 s.
            if (_rec.Failed >= 5)
                _rec.LockedUntil = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                                   + (long)Math.Min(3600, 30 * Math.Pow(2, _rec.Failed - 5));
        }
        // This also saves on success, so the cleared counter survives a restart.
        Save();
        return ok;
    }

    /// <summary>
    /// The iteration count comes from the record, so hashes made with another count still verify.
    /// </summary>
    private static byte[] Derive(string pin, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, iterations, HashAlgorithmName.SHA256, 32);

    private void Save()
    {
        if (_rec == null) { _store.Remove(Key); return; }
        _store.Set(Key, System.Text.Json.JsonSerializer.Serialize(_rec));
    }

    private sealed class Record
    {
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
        public int Iterations { get; set; }
        public int MinLength { get; set; } = 4;
        public int Failed { get; set; }
        public long LockedUntil { get; set; }
    }
}
