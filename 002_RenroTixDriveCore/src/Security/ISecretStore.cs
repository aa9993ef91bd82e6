namespace RenroTix.Drive.Core.Security;

/// <summary>Named secrets kept for this user on this PC.</summary>
public interface ISecretStore
{
    string? Get(string key);
    void Set(string key, string value);
    void Remove(string key);
}
