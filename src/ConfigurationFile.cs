/*
 * Reads and writes the portable JSON configuration, keeping every document within 1 MiB of UTF-8
 * and checking it before use. LoadAsync reads bytes under that cap, decodes strict UTF-8 and
 * passes the text to Deserialize, which probes the raw JSON for duplicate keys, format and schema
 * before binding it. SaveAsync goes through Serialize and replaces the target by renaming a
 * flushed temporary file. Both directions run Validate; ResolveServer maps a saved server onto the
 * currently known ones.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TelnoNix;

/// <summary>
/// The defaults make a freshly built instance pass the format and schema checks in Validate.
/// </summary>
internal sealed class PortableConfiguration
{
    public string Format { get; init; } = ConfigurationFile.Format;
    public int SchemaVersion { get; init; } = 1;
    public string SavedWith { get; init; } = "";
    public DateTimeOffset SavedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public InstallerServer? Server { get; init; }
    public required MessagingSettings Settings { get; init; }
    /// <summary>
    /// JSON properties matching no member are kept here and written back on serialization, so
    /// fields this class does not model survive a load and save.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; init; }
}

internal static class ConfigurationFile
{
    public const string Format = "vallevio-poc-configuration";
    public const int MaximumBytes = 1_048_576;
    /// <summary>
    /// Builds on the shared options, so reading ignores case, and writes camelCase names such as
    /// format and schemaVersion, the exact names Deserialize probes for.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(Json.Options)
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, IgnoreReadOnlyProperties = true, MaxDepth = 32 };

    public static string Serialize(PortableConfiguration configuration)
    {
        Validate(configuration);
        string document = JsonSerializer.Serialize(configuration, Options) + "\n";
        // The limit counts UTF-8 bytes, not characters, so text with multibyte characters reaches
        // it sooner.
        if (Encoding.UTF8.GetByteCount(document) > MaximumBytes) throw new InvalidOperationException("Configuration files are limited to 1 MiB.");
        return document;
    }

    public static PortableConfiguration Deserialize(string text)
    {
        if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidOperationException("Configuration files are limited to 1 MiB.");
        PortableConfiguration configuration;
        try
        {
            using JsonDocument probe = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
            // Duplicate keys are rejected at every level ignoring case, since the case-insensitive
            // binder would otherwise map both spellings to one property.
            RequireUniqueProperties(probe.RootElement);
            // A missing, non-string or foreign format, or a schemaVersion that is not an integer
            // such as 1.5, becomes a JsonException and so the generic invalid-file message.
            if (probe.RootElement.ValueKind != JsonValueKind.Object
                || !probe.RootElement.TryGetProperty("format", out JsonElement format)
                || format.ValueKind != JsonValueKind.String
                || format.GetString() != Format
                || !probe.RootElement.TryGetProperty("schemaVersion", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out int schema))
                throw new JsonException();
            // This InvalidOperationException passes the catch filter below, so the caller sees the
            // schema-specific message.
            if (schema != 1) throw new InvalidOperationException("This configuration uses a newer or unsupported file format. Update the installer before loading it.");
            configuration = JsonSerializer.Deserialize<PortableConfiguration>(text, Options) ?? throw new JsonException();
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        { throw new InvalidOperationException("This is not a valid VALLEVIO POC configuration file. Current settings were not changed."); }
        // Runs outside the try so content errors keep their field-specific messages.
        Validate(configuration);
        return configuration;
    }

    public static async Task<PortableConfiguration> LoadAsync(string path, CancellationToken token)
    {
        await using FileStream file = File.OpenRead(path);
        // Early rejection by length; the check inside the loop still caps the buffer if the file
        // grows while being read.
        if (file.Length > MaximumBytes) throw new InvalidOperationException("Configuration files are limited to 1 MiB.");
        using MemoryStream bytes = new();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = await file.ReadAsync(buffer, token)) > 0)
        {
            if (bytes.Length + read > MaximumBytes) throw new InvalidOperationException("Configuration files are limited to 1 MiB.");
            bytes.Write(buffer, 0, read);
        }
        // The throwing decoder raises on invalid byte sequences instead of substituting
        // characters, and GetString keeps a BOM as U+FEFF, which TrimStart removes.
        try { return Deserialize(new UTF8Encoding(false, true).GetString(bytes.ToArray()).TrimStart('\uFEFF')); }
        catch (DecoderFallbackException) { throw new InvalidOperationException("The configuration file must contain UTF-8 text. Current settings were not changed."); }
    }

    public static async Task SaveAsync(string path, PortableConfiguration configuration, CancellationToken token)
    {
        string document = Serialize(configuration);
        path = Path.GetFullPath(path);
        // The temporary file sits beside the target so the final move is a rename within one
        // directory.
        string temporary = Path.Combine(Path.GetDirectoryName(path)!, $".vallevio-config-{Guid.NewGuid():N}.tmp");
        // The finally removes the temporary file after any failure; after a successful move it no
        // longer exists and File.Delete does nothing.
        try
        {
            // CreateNew refuses an existing file; on Unix the file is created readable and
            // writable by the owner only.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            await using (FileStream file = new(temporary, options))
            {
                await file.WriteAsync(Encoding.UTF8.GetBytes(document), token);
                // Flush(true) pushes the data through to disk before the rename replaces the
                // target.
                await file.FlushAsync(token); file.Flush(true);
            }
            // A cancellation after writing still leaves the existing target untouched.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Prefers a current server with the same Id ignoring case, unless the saved Id is empty or
    /// profile-default; then one with the same Host; otherwise the saved entry. Example: saved Id
    /// profile-default with Host h1 matches a current server whose Host is H1.
    /// </summary>
    public static InstallerServer ResolveServer(InstallerServer saved, IEnumerable<InstallerServer> current)
        => current.FirstOrDefault(server => saved.Id.Length > 0 && saved.Id != "profile-default" && string.Equals(server.Id, saved.Id, StringComparison.OrdinalIgnoreCase))
        ?? current.FirstOrDefault(server => string.Equals(server.Host, saved.Host, StringComparison.OrdinalIgnoreCase))
        ?? saved;

    internal static void Validate(PortableConfiguration configuration)
    {
        if (configuration.Format != Format || configuration.SchemaVersion != 1 || configuration.Settings is null) throw new InvalidOperationException("Invalid VALLEVIO POC configuration format.");
        MessagingSettings settings = configuration.Settings;
        // Sections are null-checked explicitly because JSON can carry a null value for any of
        // them.
        if (settings.RadioIdentities is null || settings.AddressBook is null || settings.SmsTemplates is null || settings.PocOptions is null || settings.AllStar is null || settings.Preferences is null)
            throw new InvalidOperationException("The configuration has a missing settings section.");
        if (settings.RadioIdentities.Count > 256 || settings.AddressBook.Count > 1024 || settings.SmsTemplates.Count > 1024) throw new InvalidOperationException("The configuration contains too many presets or contacts.");
        HashSet<int> radioIds = [];
        foreach (RadioIdentityEntry entry in settings.RadioIdentities)
        {
            // Preset IDs must lie in 1 to 16,777,215 and be unique; contacts below are
            // range-checked but may repeat IDs.
            if (entry is null || !ValidId(entry.RadioId) || !radioIds.Add(entry.RadioId)) throw new InvalidOperationException("Radio ID presets must contain unique, valid 24-bit IDs.");
            ValidateText(entry.Callsign, 32, "Callsign"); ValidateText(entry.Name, 128, "Radio name");
        }
        // An ActiveRadioId of 0 is accepted without a matching preset.
        if (settings.ActiveRadioId != 0 && !radioIds.Contains(settings.ActiveRadioId)) throw new InvalidOperationException("The active Radio ID must be one of the saved Radio ID presets.");
        foreach (AddressBookEntry contact in settings.AddressBook)
        {
            if (contact is null || !ValidId(contact.RadioId)) throw new InvalidOperationException("An address-book entry has an invalid 24-bit Radio ID.");
            ValidateText(contact.Callsign, 32, "Contact callsign"); ValidateText(contact.Name, 128, "Contact name");
        }
        foreach (SmsTemplateEntry template in settings.SmsTemplates)
        {
            if (template is null || string.IsNullOrWhiteSpace(template.Text)) throw new InvalidOperationException("SMS presets must not be empty.");
            ValidateText(template.Text, 128, "SMS preset");
        }
        PocSetupOptions options = settings.PocOptions;
        if (options.ScanInclude is null || options.ScanExclude is null || options.TgInclude is null || options.TgExclude is null) throw new InvalidOperationException("The configuration has an invalid talkgroup filter.");
        // Called only as a check: its return value is discarded.
        PocSetupOptions.Parse(options.ScanIncludeText, options.ScanExcludeText, options.TgIncludeText, options.TgExcludeText);
        if (settings.AllStar.Node is null || settings.AllStar.Password is null || settings.AllStar.Callsign is null || settings.AllStar.Presets is null || settings.AllStar.Presets.Any(p => p is null || p.Node is null || p.Name is null))
            throw new InvalidOperationException("The configuration has an invalid AllStar section.");
        settings.AllStar.Validate(false);
        PortablePreferences.Validate(settings.Preferences);
        if (configuration.Server is not null) ValidateServer(configuration.Server);
    }

    internal static void ValidateServer(InstallerServer server)
    {
        // Host at most 253 characters and in a form Uri.CheckHostName recognizes; both ports 1 to
        // 65535; ApiUrl absolute http or https with no user info.
        if (server.Id is null || server.Name is null || server.Host is null || server.ApiUrl is null || server.Host.Length > 253
            || Uri.CheckHostName(server.Host) == UriHostNameType.Unknown || server.ControlPort is < 1 or > 65_535 || server.RtpPort is < 1 or > 65_535
            || !Uri.TryCreate(server.ApiUrl, UriKind.Absolute, out Uri? api)
            || api.Scheme is not ("http" or "https") || api.UserInfo.Length != 0) throw new InvalidOperationException("The configuration has an invalid server address or port.");
        ValidateText(server.Id, 128, "Server ID"); ValidateText(server.Name, 128, "Server name"); ValidateText(server.ApiUrl, 2048, "Server API URL");
    }

    private static bool ValidId(int id) => id is >= 1 and <= 0xFFFFFF;
    private static void ValidateText(string? text, int maximum, string field)
    {
        // char.IsControl also rejects tabs and line breaks, so each checked field stays on one
        // line.
        if (text is null || text.Length > maximum || text.Any(char.IsControl)) throw new InvalidOperationException($"{field} contains invalid text or exceeds its length limit.");
    }

    /// <summary>
    /// Recursion depth is bounded because the probe was parsed with MaxDepth 32.
    /// </summary>
    private static void RequireUniqueProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new JsonException();
                RequireUniqueProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (JsonElement value in element.EnumerateArray()) RequireUniqueProperties(value);
    }
}
