/*
 * Data shapes for the settings the installer carries and the selections it acts on.
 * MessagingSettings is the serialized form of a configuration. InstallSelection gathers a chosen
 * profile, device and APK for a full install and requires a server and AllStar settings.
 * MessagingUpdateSelection has no APK and lets Server and AllStar be null.
 */
using System.Text.Json.Serialization;

namespace TelnoNix;

internal sealed class MessagingSettings
{
    public int ActiveRadioId { get; init; }
    public List<RadioIdentityEntry> RadioIdentities { get; init; } = [];
    public List<AddressBookEntry> AddressBook { get; init; } = [];
    public List<SmsTemplateEntry> SmsTemplates { get; init; } = [];
    public PocSetupOptions PocOptions { get; init; } = new();
    public AllStarSettings AllStar { get; init; } = new();
    public Dictionary<string, string> Preferences { get; init; } = [];
    // A configuration file carries the server once, as PortableConfiguration.Server.
    [JsonIgnore]
    public InstallerServer? Server { get; init; }
}

internal sealed record RadioIdentityEntry
{
    public string Callsign { get; init; } = "";
    public string Name { get; init; } = "";
    public int RadioId { get; init; }
}

internal sealed record AddressBookEntry
{
    public string Callsign { get; init; } = "";
    public string Name { get; init; } = "";
    public int RadioId { get; init; }
}

internal sealed record SmsTemplateEntry
{
    public string Text { get; init; } = "";
}

/// <summary>
/// Connection details for one server: a host, an API URL and two port numbers, which default to 0
/// when not set.
/// </summary>
internal sealed record InstallerServer
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    public string ApiUrl { get; init; } = "";
    public int ControlPort { get; init; }
    public int RtpPort { get; init; }
}

internal sealed record ApkSelection(string Path, bool DeleteAfterInstall);

internal sealed class InstallSelection
{
    public required DeviceProfile Profile { get; init; }
    public required AdbDevice Device { get; init; }
    public required ApkSelection Apk { get; init; }
    public required IReadOnlyList<RadioIdentityEntry> RadioIdentities { get; init; }
    /// <summary>
    /// ActiveRadioId is not marked required and defaults to 0 when not set.
    /// </summary>
    public int ActiveRadioId { get; init; }
    public required InstallerServer Server { get; init; }
    public required IReadOnlyList<AddressBookEntry> AddressBook { get; init; }
    public required IReadOnlyList<SmsTemplateEntry> SmsTemplates { get; init; }
    public required PocSetupOptions PocOptions { get; init; }
    public required AllStarSettings AllStar { get; init; }
    public required IReadOnlyDictionary<string, string> Preferences { get; init; }
    /// <summary>
    /// AutoStart is a nullable bool, so an unset value stays distinct from an explicit false.
    /// </summary>
    public bool? AutoStart { get; init; }
}

internal sealed class MessagingUpdateSelection
{
    public required DeviceProfile Profile { get; init; }
    public required AdbDevice Device { get; init; }
    public required IReadOnlyList<RadioIdentityEntry> RadioIdentities { get; init; }
    public int ActiveRadioId { get; init; }
    public InstallerServer? Server { get; init; }
    public required IReadOnlyList<AddressBookEntry> AddressBook { get; init; }
    public required IReadOnlyList<SmsTemplateEntry> SmsTemplates { get; init; }
    public required PocSetupOptions PocOptions { get; init; }
    public AllStarSettings? AllStar { get; init; }
    public required IReadOnlyDictionary<string, string> Preferences { get; init; }
    public bool? AutoStart { get; init; }
}
