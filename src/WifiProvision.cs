/*
 * JSON shapes for a Wi-Fi provisioning request and its result, both carrying a RequestId, plus
 * small records for a telephony subscription and a screen point.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelnoNix;

internal sealed record WifiProvisionRequest
{
    public string RequestId { get; init; } = "";
    public string Action { get; init; } = "";
    public string Ssid { get; init; } = "";
    public string Security { get; init; } = "";
    public string Password { get; init; } = "";
    public bool Hidden { get; init; }
    public bool ReplaceManaged { get; init; }
}

internal sealed record WifiProvisionResult
{
    public string RequestId { get; init; } = "";
    public bool Success { get; init; }
    public string Status { get; init; } = "";
    public string Message { get; init; } = "";
    // The radio's other answer fields (networks, connection state and the like).
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}

/// <summary>
/// The VoLTE and data roaming values are nullable ints, so an absent value stays distinct from 0.
/// </summary>
internal sealed record TelephonySubscription(int SubscriptionId, int SimSlot, int? VolteEnabled, int? DataRoamingEnabled);

internal sealed record UiPoint(int X, int Y);
