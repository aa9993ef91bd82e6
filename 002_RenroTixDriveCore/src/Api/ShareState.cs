/*
 * Holds the deserialized sharing state of one item: its public link text, a mode that stays "none"
 * when the server omits it, and its invites, each an email with a status string.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenroTix.Drive.Core.Api;

/// <summary>The sharing state of one item: its public link mode and invites.</summary>
public sealed class ShareState
{
    [JsonPropertyName("item")] public string Item { get; set; } = "";
    [JsonPropertyName("public")] public string Public { get; set; } = "";
    [JsonPropertyName("mode")] public string Mode { get; set; } = "none";
    [JsonPropertyName("invites")] public List<ShareInvite> Invites { get; set; } = new();
}

public sealed class ShareInvite
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
}
