using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroTix.Drive.Core.Api;

/// <summary>
/// RenroTix errors: a machine code plus a human message. The code drives
/// behaviour; the message is shown as-is. Field-scoped errors carry their
/// named fields so the UI can mark exactly the box at fault.
/// </summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Code is matched as a plain string. Either the 401 status or the "unauthorized" code marks a
    /// dead session.
    /// </summary>
    public string Code { get; }
    public int Status { get; }
    public Dictionary<string, JsonElement>? Fields { get; }

    public ApiException(string code, string message, int status, Dictionary<string, JsonElement>? fields = null)
        : base(message)
    {
        Code = code;
        Status = status;
        Fields = fields;
    }

    /// <summary>The session is dead.</summary>
    public bool IsUnauthorized => Status == 401 || Code == "unauthorized";

    /// <summary>The server refuses on account/service grounds: stop retrying.</summary>
    public bool IsBlockedByServer =>
        Code is "drive_disabled" or "update_required" or "app_disabled";

    /// <summary>
    /// Returns null when there is no field map, the name is absent, or its value is not a JSON
    /// string such as an array.
    /// </summary>
    public string? Field(string name) =>
        Fields != null && Fields.TryGetValue(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;
}
