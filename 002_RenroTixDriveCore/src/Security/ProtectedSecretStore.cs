using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenroTix.Drive.Core.Security;

/// <summary>
/// Where long-lived secrets live on disk.
///
/// Windows: DPAPI CurrentUser — decryptable only by this Windows account on
/// this machine, no key management needed.
///
/// Linux / macOS: no OS keystore is promised, so the blob is sealed with
/// AES-256-GCM under a random key kept beside it in a file only this user may
/// read. A copy of the secrets file alone, or another local user, opens
/// nothing, and tampering is detected; it is not a defence against an attacker
/// who already owns the account.
/// </summary>
public sealed class ProtectedSecretStore : ISecretStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenroTix.Drive/secrets/v1");

    private readonly string _file;
    private readonly object _lock = new();
    private Dictionary<string, string> _data = new();

    public ProtectedSecretStore(string file)
    {
        _file = file;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        Load();
    }

    public string? Get(string key)
    {
        lock (_lock) return _data.TryGetValue(key, out var v) ? v : null;
    }

    public void Set(string key, string value)
    {
        // Every Set rewrites the whole file under the lock.
        lock (_lock) { _data[key] = value; Save(); }
    }

    public void Remove(string key)
    {
        // Removing a key that is absent writes nothing.
        lock (_lock) { if (_data.Remove(key)) Save(); }
    }

    private void Load()
    {
        if (!File.Exists(_file)) return;
        try
        {
            // On any failure the store starts empty, and the next Set overwrites the old file.
            var plain = Unprotect(File.ReadAllBytes(_file), out var named);
            _data = JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new();
            // A file sealed under the name-derived key of earlier versions is sealed again at once.
            if (named) Save();
        }
        catch
        {
            // Corrupt or unreadable (e.g. DPAPI key gone after a profile
            // rebuild): start empty.
            _data = new();
        }
    }

    private void Save()
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(_data);
        var sealedBytes = Protect(plain);
        // Writing to a side file and then renaming it means a crash mid-write leaves the previous
        // file whole.
        var tmp = _file + ".tmp";
        File.WriteAllBytes(tmp, sealedBytes);
        File.Move(tmp, _file, overwrite: true);
        // Only this serialized copy is zeroed; the dictionary strings stay in memory.
        CryptographicOperations.ZeroMemory(plain);
    }

    private byte[] Protect(byte[] plain)
    {
        if (OperatingSystem.IsWindows()) return ProtectWindows(plain);
        return AesSeal(plain, FileKey());
    }

    private byte[] Unprotect(byte[] sealedBytes, out bool named)
    {
        named = false;
        if (OperatingSystem.IsWindows()) return UnprotectWindows(sealedBytes);
        try { return AesOpen(sealedBytes, FileKey()); }
        catch (AuthenticationTagMismatchException) { named = true; return AesOpen(sealedBytes, MachineKey()); }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] plain) =>
        System.Security.Cryptography.ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] sealedBytes) =>
        System.Security.Cryptography.ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// 32 random bytes in "{file}.key", made on first use readable and writable by this user alone.
    /// A lost key file means the secrets no longer open and Load starts empty.
    /// </summary>
    private byte[] FileKey()
    {
        var keyFile = _file + ".key";
        if (File.Exists(keyFile)) return File.ReadAllBytes(keyFile);
        var key = RandomNumberGenerator.GetBytes(32);
        using (var fs = new FileStream(keyFile, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            fs.Write(key);
        return key;
    }

    /// <summary>
    /// The key earlier versions sealed with, derived from the machine and user names anyone can
    /// read; it only opens such a file so that it can be sealed again under FileKey.
    /// </summary>
    private static byte[] MachineKey() =>
        Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName + "|RenroTix.Drive"),
            Entropy,
            100_000,
            HashAlgorithmName.SHA256,
            32);

    private static byte[] AesSeal(byte[] plain, byte[] key)
    {
        // Each save uses a fresh random 12-byte nonce.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using var gcm = new AesGcm(key, 16);
        // Entropy is bound as associated data, so opening fails unless the same bytes are
        // supplied.
        gcm.Encrypt(nonce, plain, cipher, tag, Entropy);
        // The layout is a 12-byte nonce, then a 16-byte tag, then ciphertext the length of the
        // plaintext. A 100-byte payload gives 128 bytes.
        return nonce.Concat(tag).Concat(cipher).ToArray();
    }

    private static byte[] AesOpen(byte[] sealedBytes, byte[] key)
    {
        // A file shorter than 28 bytes throws here, and Load catches it.
        var nonce = sealedBytes[..12];
        var tag = sealedBytes[12..28];
        var cipher = sealedBytes[28..];
        var plain = new byte[cipher.Length];
        using var gcm = new AesGcm(key, 16);
        // Decrypt throws on a wrong key or any altered byte instead of returning garbage.
        gcm.Decrypt(nonce, cipher, tag, plain, Entropy);
        return plain;
    }
}
