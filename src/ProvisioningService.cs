/*
 * Installs and configures the POC app on an Android radio over ADB, and reads, merges and writes
 * the app's INI-style settings, AllStar account, Wi-Fi requests, power-on Home app, hardware-key
 * accessibility service and cellular preferences. Public operations send shell commands through
 * the shared AdbClient and judge success from exit codes and output text. Settings text is edited
 * by parsing it into section dictionaries and rebuilding or replacing whole sections, so sections
 * the caller did not touch survive a merge. A settings write goes one of two ways: when an AllStar
 * password is present, the whole text goes through the app's provider with a SHA-256 check;
 * otherwise a pushed file is copied into the app directory directly, through run-as, or through
 * the provider as a last resort. Flows that change settings relaunch the app and re-enable its
 * hardware-key service afterwards.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Globalization;

namespace TelnoNix;

/// <summary>
/// The ADB client is the only instance state. Everything else is a constant or a static helper, and
/// each device is addressed by the serial passed to every call.
/// </summary>
internal sealed class ProvisioningService
{
    private readonly AdbClient _adb;
    /// <summary>
    /// Shell-writable staging path. A pushed settings file waits here until it is copied into the
    /// app's directory or handed to the provider, and the install paths delete it afterwards.
    /// </summary>
    private const string RemoteTemp = "/data/local/tmp/vallevio-poc.conf";
    /// <summary>
    /// Staging path for the pushed Wi-Fi request JSON. It is removed right after the request is
    /// handed to the app, and again in the request's cleanup.
    /// </summary>
    private const string RemoteWifiTemp = "/data/local/tmp/vallevio-wifi-request.json";
    /// <summary>
    /// Relative path that run-as resolves against the package's data directory. It must match the
    /// request file that the radio app reads.
    /// </summary>
    private const string WifiRequestRelativePath = "files/provision/vallevio-wifi-request.json";
    /// <summary>
    /// Result file the app writes for a Wi-Fi request. It is deleted before each request so that an
    /// old result cannot be read back.
    /// </summary>
    private const string WifiResultRelativePath = "files/provision/vallevio-wifi-result.json";
    /// <summary>
    /// Broadcast action sent to the app's WifiProvisionReceiver on the run-as path. The provider
    /// path uses the startWifiProvision method instead.
    /// </summary>
    private const string WifiProvisionAction = "net.vallevio.poc.PROVISION_WIFI";
    /// <summary>
    /// Bare file names used inside the external provision directory when the provider path handles
    /// Wi-Fi.
    /// </summary>
    private const string WifiRequestFile = "vallevio-wifi-request.json";
    private const string WifiResultFile = "vallevio-wifi-result.json";
    /// <summary>
    /// File names in the external provision directory used by the legacy provider import and export
    /// methods.
    /// </summary>
    private const string SettingsImportFile = "vallevio-poc-settings-import.conf";
    private const string SettingsExportFile = "vallevio-poc-settings-export.conf";

    /// <summary>
    /// Has the radio check the node and password with AllStar over its own network. The JSON
    /// payload goes to the provider's allstar-verify endpoint, and the verify call carries only the
    /// payload's uppercase SHA-256 hex as its argument. A 30-second timeout linked to the caller's
    /// token bounds the capability check, the write and the verify call together.
    /// </summary>
    public async Task VerifyAllStarAsync(DeviceProfile profile, AdbDevice device, AllStarSettings settings, Action<string> log, CancellationToken token)
    {
        settings.Validate(requirePassword: true);
        var uri = "content://" + profile.PackageName + ".provision";
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // The capability string must appear exactly (ordinal match); without it the method throws
        // before any credential leaves the host.
        var capabilities = await _adb.ShellAsync(device.Serial, "content call --uri " + uri + " --method getCapabilities", timeout.Token);
        if (!ContentCommandSucceeded(capabilities) || !capabilities.Output.Contains("allstarVerification=registration-v1", StringComparison.Ordinal)) throw new InvalidOperationException("Account verification requires VALLEVIO POC 0.6.2 build 73 or newer on the connected radio. Update the radio firmware first.");
        log("Verifying AllStar node " + settings.Node + " through the radio's network (no call or transmission)...");
        // The hash is taken over exactly these UTF-8 bytes. Any change to property names, property
        // order or serializer options changes the argument sent with verifyAllStar.
        var payload = JsonSerializer.Serialize(new { node = settings.Node, password = settings.Password });
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        try
        {
            if (!ContentCommandSucceeded(await _adb.WriteContentAsync(device.Serial, uri + "/allstar-verify", payload, timeout.Token)))
                throw new InvalidOperationException("Could not send the private AllStar verification request to the radio.");
            // RequireAllStarVerified returns only on the verified outcome; every other reply
            // throws, and the finally block still runs.
            RequireAllStarVerified(await _adb.ShellAsync(device.Serial, "content call --uri " + uri + " --method verifyAllStar --arg " + hash, timeout.Token));
            log("AllStar node " + settings.Node + ": account verified.");
        }
        finally
        {
            // Cleanup uses its own 3-second token rather than the linked one, so it is still
            // attempted after a cancellation or timeout. Its errors are swallowed so that they
            // never replace the exception from the try block.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await _adb.ShellAsync(device.Serial, "content call --uri " + uri + " --method clearAllStarVerification", cleanup.Token); }
            catch (Exception) { }
        }
    }
    /// <summary>
    /// Accepts only a reply in which status=ok appears as a whole entry: it must follow "[{" or a
    /// comma and whitespace, and be followed by a comma or "}]". For example "[{status=ok,
    /// allstarAuth=verified}]" passes, while "status=okay" fails. The allstarAuth value then picks
    /// which message is thrown.
    /// </summary>
    internal static void RequireAllStarVerified(ProcessResult result)
    {
        if (!ContentCommandSucceeded(result) || !Regex.IsMatch(result.Output, @"(?:\[\{|,\s*)status=ok(?=,|\}\])"))
            throw new InvalidOperationException("The radio could not complete AllStar verification.");
        // When allstarAuth is absent, the group value is an empty string, which falls through to
        // the default message.
        switch (Regex.Match(result.Output, @"(?:\[\{|,\s*)allstarAuth=([a-z-]+)(?=,|\}\])").Groups[1].Value)
        {
            case "verified":
                return;
            case "rejected":
                throw new InvalidOperationException("AllStar rejected this node number/password. Existing radio settings were not changed.");
            case "invalid-request":
                throw new InvalidOperationException("The AllStar verification request was invalid or incomplete. Retry verification.");
            default:
                throw new InvalidOperationException("AllStar verification could not reach a valid result. Check the radio's internet connection and retry. Existing settings were not changed.");
        }
    }
    /// <summary>
    /// Shared gate before any write. Null settings skip both checks. Disabled settings are only
    /// checked for shape, with no password required. Enabled settings also require a live
    /// verification, which throws on any outcome other than verified.
    /// </summary>
    private async Task ValidateAllStarForWriteAsync(DeviceProfile profile, AdbDevice device, AllStarSettings? settings, Action<string> log, CancellationToken token)
    {
        settings?.Validate(requirePassword: false);
        if (settings?.Enabled == true) await VerifyAllStarAsync(profile, device, settings, log, token);
    }
    /// <summary>
    /// A missing [allstar] section becomes an empty dictionary. ParseAllStar turns that into
    /// disabled settings with empty strings and no presets, not an error.
    /// </summary>
    public async Task<AllStarSettings> ReadAllStarAsync(DeviceProfile profile, AdbDevice device, CancellationToken token)
    {
        // ReadSettingsTextAsync returns null when every read method fails; null and whitespace are
        // both treated as "app not installed or not started".
        var text = await ReadSettingsTextAsync(profile, device.Serial, token) ?? "";
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("No readable settings were found. Install and start VALLEVIO POC first.");
        return ParseAllStar(ParseIniSections(text).GetValueOrDefault("allstar") ?? new Dictionary<string, string>());
    }
    /// <summary>
    /// Order matters here. Verify first. Confirm the running app has settings. Stop the app so it
    /// cannot rewrite its file. Re-read and merge only the [allstar] section. Write through the
    /// private transport. Compare the read-back, then relaunch in finally. The relaunch runs on
    /// both success and failure.
    /// </summary>
    public async Task UpdateAllStarAsync(DeviceProfile profile, AdbDevice device, AllStarSettings settings, Action<string> log, CancellationToken token)
    {
        await ValidateAllStarForWriteAsync(profile, device, settings, log, token);
        // This first read happens before anything is stopped, so a radio without the app fails
        // with nothing changed.
        if (string.IsNullOrWhiteSpace(await ReadSettingsTextAsync(profile, device.Serial, token))) throw new InvalidOperationException("Install and start VALLEVIO POC before syncing AllStar settings.");
        // Android's Settings activity is brought to the foreground before the app is
        // force-stopped; the result of this command is not checked.
        await _adb.ShellAsync(device.Serial, "am start -a android.settings.SETTINGS", token);
        // Records the sync exception so the finally block can tell whether a cleanup failure
        // should surface or only be logged.
        Exception? syncFailure = null;
        try
        {
            await RequireOk(_adb.ShellAsync(device.Serial, "am force-stop " + profile.PackageName, token), "Could not stop VALLEVIO POC before updating AllStar settings");
            // The read is repeated after the stop, so the merge starts from the file the stopped
            // app left behind, not the earlier snapshot.
            var existing = await ReadSettingsTextAsync(profile, device.Serial, token);
            if (string.IsNullOrWhiteSpace(existing)) throw new InvalidOperationException("Could not read the stopped radio's settings; nothing was changed.");
            // The whole merged file goes through the private transport because the [allstar]
            // section can hold a password.
            await WritePrivateSettingsAsync(profile, device.Serial, MergeAllStar(existing, settings), token);
            // Both sides pass through BuildAllStarSection, so the comparison covers enabled, node,
            // password, callsign and the preset JSON in one encoded string. A difference in any
            // one field fails.
            if (BuildAllStarSection(await ReadAllStarAsync(profile, device, token)) != BuildAllStarSection(settings))
                throw new InvalidOperationException("AllStar settings read-back did not match. Reconnect and load the radio settings before retrying.");
        }
        catch (Exception ex) { syncFailure = ex; throw; }
        finally
        {
            // Independent 30-second token, so the relaunch is still attempted after the caller
            // cancels.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                await RequireOk(_adb.ShellAsync(device.Serial, "monkey -p " + profile.PackageName + " 1", cleanup.Token), "Could not restart VALLEVIO POC");
                if (!string.IsNullOrWhiteSpace(profile.KeyAccessibilityService))
                    await EnableHardwareKeyServiceAsync(profile, device.Serial, log, cleanup.Token);
            }
            catch (Exception cleanupFailure)
            {
                // Every cleanup failure is logged.
                log("Warning: VALLEVIO POC restart/key-service recovery failed. " + cleanupFailure.Message);
                // A cleanup failure only throws when the sync itself succeeded. If the sync
                // failed, its exception keeps propagating, and this one is only logged.
                if (syncFailure is null) throw new InvalidOperationException("AllStar settings were saved, but radio controls could not be restored. Reconnect the radio and run Install again.", cleanupFailure);
            }
        }
        log($"Synced AllStar account and {settings.Presets.Count} channel preset(s); other radio settings preserved.");
    }
    /// <summary>
    /// Sends the whole settings text to the provider's settings-import endpoint, then calls
    /// importPrivateSettings with the uppercase SHA-256 hex of the same UTF-8 text.
    /// RequireProviderOk demands a status=ok reply. Callers use this instead of file staging
    /// whenever the text holds an AllStar password.
    /// </summary>
    private async Task WritePrivateSettingsAsync(DeviceProfile profile, string serial, string text, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        var uri = "content://" + profile.PackageName + ".provision";
        if (!ContentCommandSucceeded(await _adb.WriteContentAsync(serial, uri + "/settings-import", text, timeout.Token)))
            throw new InvalidOperationException("Could not transfer settings privately; update the radio firmware first.");
        RequireProviderOk(await _adb.ShellAsync(serial, "content call --uri " + uri + " --method importPrivateSettings --arg " + hash, timeout.Token));
    }
    /// <summary>
    /// True only when an [allstar] section exists and its decoded password, after the "@@"
    /// unescape, is non-empty.
    /// </summary>
    internal static bool HasAllStarPassword(string text) => ParseIniSections(text).TryGetValue("allstar", out var section) && ReadPassword(section).Length > 0;
    /// <summary>
    /// Null settings return the text unchanged, which keeps the radio's existing [allstar] section.
    /// </summary>
    internal static string MergeAllStar(string text, AllStarSettings? settings) => settings is null ? text : ReplaceSection(text, "allstar", BuildAllStarSection(settings));
    /// <summary>
    /// Validates without requiring a password, then emits the section with "\n" line ends. Only the
    /// password is encoded as structural.
    /// </summary>
    internal static string BuildAllStarSection(AllStarSettings settings)
    {
        settings.Validate(requirePassword: false);
        // A password that starts with '@' gets one extra '@' in front, and ReadPassword removes it
        // again. For example "@abc" is stored as "@@abc" and read back as "@abc". Presets are
        // serialized with default JsonSerializer options.
        return "[allstar]\n" +
            $"enabled={settings.Enabled.ToString().ToLowerInvariant()}\n" +
            $"node={QtIniValueCodec.EncodeScalar(settings.Node, structural: false)}\n" +
            $"password={QtIniValueCodec.EncodeScalar(settings.Password.StartsWith('@') ? "@" + settings.Password : settings.Password, structural: true)}\n" +
            $"callsign={QtIniValueCodec.EncodeScalar(settings.Callsign, structural: false)}\n" +
            $"presetsJson={QtIniValueCodec.EncodeScalar(JsonSerializer.Serialize(settings.Presets), structural: false)}\n";
    }
    /// <summary>
    /// A missing or empty presetsJson key gives an empty list. Malformed JSON, a null element, or a
    /// preset with a null Node or Name all become the same InvalidOperationException. Enabled is
    /// true only for a case-insensitive "true", so any other value reads as disabled.
    /// </summary>
    internal static AllStarSettings ParseAllStar(Dictionary<string, string> section)
    {
        List<AllStarPreset> presets;
        try
        {
            var raw = ReadValue(section, "presetsJson");
            presets = string.IsNullOrEmpty(raw) ? [] : JsonSerializer.Deserialize<List<AllStarPreset>>(raw) ?? [];
            // Throwing JsonException here routes null entries through the same catch and message
            // as unparsable JSON.
            if (presets.Any(p => p is null || p.Node is null || p.Name is null)) throw new JsonException();
        }
        catch (JsonException) { throw new InvalidOperationException("The radio's AllStar channel list is invalid. It has not been overwritten."); }
        return new AllStarSettings
        {
            Enabled = string.Equals(ReadValue(section, "enabled"), "true", StringComparison.OrdinalIgnoreCase),
            Node = ReadValue(section, "node"),
            Password = ReadPassword(section),
            Callsign = ReadValue(section, "callsign"),
            Presets = presets
        };
    }
    /// <summary>
    /// Reads the raw value without trimming, unlike ReadValue. It strips one '@' only from a value
    /// that starts with "@@", so a single leading '@' is left as it is.
    /// </summary>
    private static string ReadPassword(Dictionary<string, string> section)
    {
        var value = section.TryGetValue("password", out var v) ? v : "";
        return value.StartsWith("@@", StringComparison.Ordinal) ? value[1..] : value;
    }
    public ProvisioningService(AdbClient adb)
    {
        _adb = adb;
    }

    /// <summary>
    /// Full install and update. Before any change, it checks the SDK level and that the device
    /// matches the profile. It then roots ADB, configures cellular for L71 profiles, installs the
    /// APK and writes settings. Next come permission grants, device-admin and idle whitelisting,
    /// the Home or startup choice, disabling competing PTT apps, model-specific keys or LEDs, the
    /// app launch and the hardware-key service. The finally block restores the shell when needed
    /// and deletes a temporary APK.
    /// </summary>
    public async Task ProvisionAsync(InstallSelection selection, Action<string> log, CancellationToken cancellationToken)
    {
        // At least one identity is required, because ResolveActiveRadioId would otherwise yield 0
        // as the default ID.
        if (selection.RadioIdentities.Count == 0)
            throw new InvalidOperationException("Add at least one Radio ID preset before installing.");
        var profile = selection.Profile;
        var device = selection.Device;
        // A requested active ID that is not in the list falls back to the first entry's ID.
        var radioId = ResolveActiveRadioId(selection.RadioIdentities, selection.ActiveRadioId);
        var server = selection.Server;
        var cellular = new CellularProvisioner(_adb);
        var l71 = CellularProvisioner.IsL71Profile(profile);
        // Only set after NeedsShellRestoreAsync returns, so a failure before that point leaves the
        // shell untouched in finally.
        var restoreShell = false;
        try
        {
            // With a minimum set, an unknown SDK level (zero or negative) is rejected as well. A
            // profile MinimumSdk of 0 turns the check off.
            if (profile.MinimumSdk > 0 && (device.SdkLevel <= 0 || device.SdkLevel < profile.MinimumSdk))
                throw new InvalidOperationException($"{profile.DisplayName} requires Android SDK {profile.MinimumSdk} or newer; " +
                    $"the connected radio reports SDK {device.SdkLevel}.");
            if (!device.IsReady || !profile.Matches(device))
                throw new InvalidOperationException("The selected radio profile does not match the connected, ready device.");
            // Checked before RootAsync changes the ADB daemon, so the answer reflects the device's
            // state before this install.
            if (l71)
                restoreShell = await cellular.NeedsShellRestoreAsync(device.Serial, cancellationToken);
            log("Restarting ADB as root if supported on " + device.Serial + "...");
            await _adb.RootAsync(device.Serial, log, cancellationToken);
            if (l71)
                await cellular.ConfigureAsync(profile, device, log, cancellationToken);
            log("Installing VALLEVIO POC APK...");
            await RequireOk(_adb.InstallAsync(device.Serial, selection.Apk.Path, cancellationToken), "APK install failed");
            log($"Writing {selection.RadioIdentities.Count} Radio ID preset(s), default ID {radioId}, server {server.Host}, and radio defaults...");
            // Runs after the APK install. WriteSettingsAsync reads any settings the package
            // already has and may use the package UID and provider when it installs the file.
            await WriteSettingsAsync(selection, log, cancellationToken);

            log("Granting permissions...");
            // Grant results are not checked. A grant that Android refuses does not stop the
            // install.
            await _adb.ShellAsync(device.Serial, $"pm grant {profile.PackageName} android.permission.RECORD_AUDIO", cancellationToken);
            await _adb.ShellAsync(device.Serial, $"pm grant {profile.PackageName} android.permission.ACCESS_FINE_LOCATION", cancellationToken);
            await _adb.ShellAsync(device.Serial, $"pm grant {profile.PackageName} android.permission.ACCESS_COARSE_LOCATION", cancellationToken);
            await _adb.ShellAsync(device.Serial, $"pm grant {profile.PackageName} android.permission.WRITE_SETTINGS", cancellationToken);
            await _adb.ShellAsync(device.Serial, $"appops set {profile.PackageName} android:write_settings allow", cancellationToken);
            if (profile.ActivateDeviceAdmin)
            {
                log("Enabling physical-button-only timed sleep...");
                // Device-admin failure is only logged; the install continues.
                var admin = await _adb.ShellAsync(device.Serial, $"dpm set-active-admin --user current {profile.PackageName}/.PocDeviceAdminReceiver", cancellationToken);
                if (admin.ExitCode != 0)
                    log("Warning: device-admin activation failed; timed sleep will use the Android timeout fallback. " + admin.CombinedOutput.Trim());
            }

            log("Whitelisting idle power restrictions...");
            // These two results are not checked either.
            await _adb.ShellAsync(device.Serial, $"cmd deviceidle whitelist +{profile.PackageName}", cancellationToken);
            await _adb.ShellAsync(device.Serial, $"am set-inactive {profile.PackageName} false", cancellationToken);
            // Runs only for profiles that are not L71 and have VoLTE or data roaming enabled. L71
            // profiles go through CellularProvisioner.ConfigureAsync earlier instead.
            if (!l71 && (profile.EnableVolte || profile.EnableDataRoaming))
                await ConfigureCellularOptionsAsync(profile, device.Serial, log, cancellationToken);
            // A null AutoStart choice falls back to the profile default. Without startup control,
            // a configured HomeActivity is set without verification; without one, the current Home
            // app is left as it is.
            if (profile.AllowAutoStart)
                await ConfigureAutoStartAsync(profile, device.Serial, selection.AutoStart ?? profile.AutoStartDefault, log, cancellationToken);
            else if (!string.IsNullOrWhiteSpace(profile.HomeActivity))
            {
                log("Setting the configured HOME app to " + profile.HomeActivity + "...");
                await _adb.ShellAsync(device.Serial, "cmd package set-home-activity " + profile.HomeActivity, cancellationToken);
            }
            else log("Keeping the current Android HOME app.");

            // The stock package and any extra ones are combined. Null and blank names are dropped
            // and duplicates are removed (ordinal comparison), so each package is stopped and
            // disabled once.
            var competingPackages = new[] { profile.StockPttPackage }
                .Concat(profile.AdditionalDisabledPackages)
                .Where(packageName => !string.IsNullOrWhiteSpace(packageName))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            foreach (var packageName in competingPackages)
            {
                log($"Stopping and disabling competing PTT app {packageName} when present...");
                await _adb.ShellAsync(device.Serial, $"am force-stop {packageName}", cancellationToken);
                // Results are ignored, so a package that is not installed on this radio does not
                // fail the install.
                await _adb.ShellAsync(device.Serial, $"pm disable-user --user 0 {packageName}", cancellationToken);
            }

            // Case-insensitive model match. The side-key writes use RequireOk, so a nonzero exit
            // aborts provisioning here.
            if (string.Equals(profile.Model, "HYT-P50", StringComparison.OrdinalIgnoreCase))
            {
                log("Configuring Hytera P50 side key for VALLEVIO POC...");
                await RequireOk(_adb.ShellAsync(device.Serial, "settings put secure sk_key_short_click_function 0", cancellationToken),
                    "Could not configure the P50 side-key short press");
                await RequireOk(_adb.ShellAsync(device.Serial, "settings put secure sk_key_long_click_function 0", cancellationToken),
                    "Could not configure the P50 side-key long press");
            }
            else
            {
                // Hands the LED brightness and trigger nodes to the app's UID and sets their
                // triggers to none. No result in this branch is checked.
                log("Applying best-effort LED access for current boot...");
                const string ledNodes = "/sys/class/leds/red/brightness /sys/class/leds/green/brightness /sys/class/leds/red/trigger /sys/class/leds/green/trigger";
                var ledUid = await _adb.PackageUidAsync(device.Serial, profile.PackageName, cancellationToken);
                await _adb.ShellAsync(device.Serial,
                    $"chown {ledUid}:{ledUid} {ledNodes}; chmod 644 {ledNodes}",
                    cancellationToken);
                await _adb.ShellAsync(device.Serial, "echo none > /sys/class/leds/red/trigger; echo none > /sys/class/leds/green/trigger", cancellationToken);
            }
            log("Launching VALLEVIO POC...");
            // monkey with a single event starts the package's launcher activity.
            await _adb.ShellAsync(device.Serial, "monkey -p " + profile.PackageName + " 1", cancellationToken);
            if (!string.IsNullOrWhiteSpace(profile.KeyAccessibilityService))
                await EnableHardwareKeyServiceAsync(profile, device.Serial, log, cancellationToken);
        }
        finally
        {
            try
            {
                // Runs even when an earlier step threw. The inner finally deletes the APK even
                // when the shell restore itself throws.
                if (restoreShell) await cellular.RestoreShellAsync(device.Serial);
            }
            finally
            {
                if (selection.Apk.DeleteAfterInstall) TryDelete(selection.Apk.Path, log);
            }
        }
        log("Provisioning complete.");
    }

    /// <summary>
    /// Does nothing for profiles that are not L71. An InvalidOperationException from the inspection
    /// becomes a log line; other exceptions, including cancellation, propagate.
    /// </summary>
    public async Task PreviewCellularAsync(DeviceProfile profile, AdbDevice device, Action<string> log, CancellationToken token)
    {
        if (!CellularProvisioner.IsL71Profile(profile)) return;
        try
        {
            var info = await new CellularProvisioner(_adb).InspectAsync(profile, device, token);
            log(info.Summary);
        }
        catch (InvalidOperationException)
        {
            log("SIM details unavailable. L71 mobile setup will be checked during Install / Update.");
        }
    }

    /// <summary>
    /// Makes up to three attempts to get the accessibility service listed, enabled and bound. Each
    /// attempt returns at once if the service is already listed and bound. If it is listed but
    /// unbound, the service is first written out of the list, then written back,
    /// accessibility_enabled is set to 1, and the method polls four times at 500 ms. After the
    /// third failed attempt it throws.
    /// </summary>
    private async Task EnableHardwareKeyServiceAsync(DeviceProfile profile, string serial,
        Action<string> log, CancellationToken cancellationToken)
    {
        log("Enabling the radio hardware-key service...");
        // One-second pause after the app launch that callers perform just before this method.
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        const int HardwareKeyBindAttempts = 3;
        for (var attempt = 1; attempt <= HardwareKeyBindAttempts; attempt++)
        {
            var servicesResult = await _adb.ShellAsync(
                serial, "settings get secure enabled_accessibility_services", cancellationToken);
            if (servicesResult.ExitCode != 0)
                throw new InvalidOperationException(
                    "Could not read the radio hardware-key service settings.");
            // Settings returns the literal "null" for an unset value, so that entry is dropped.
            // The case-insensitive set also collapses duplicate entries before the list is written
            // back.
            var services = servicesResult.Output
                .Trim()
                .Split(':', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(service => !string.Equals(service, "null", StringComparison.OrdinalIgnoreCase))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var hasService = services.Any(service => SameServiceComponent(
                service, profile.KeyAccessibilityService!));
            if (hasService && await HardwareKeyServiceReadyAsync(profile, serial, cancellationToken))
            {
                log("Radio hardware-key service enabled and bound.");
                return;
            }
            // Writing the list without the service first means the next write changes the value
            // from absent to present, rather than repeating an identical value.
            if (hasService)
            {
                services.RemoveWhere(service => SameServiceComponent(
                    service, profile.KeyAccessibilityService!));
                await RequireOk(
                    _adb.ShellAsync(serial,
                        "settings put secure enabled_accessibility_services '" +
                        string.Join(':', services) + "'", cancellationToken),
                    "Could not reset the radio hardware-key service");
                await Task.Delay(TimeSpan.FromMilliseconds(200), cancellationToken);
            }
            // Service names that differ only by the short and expanded form were already removed
            // above by SameServiceComponent, so the set ends up with one entry for this service.
            services.Add(profile.KeyAccessibilityService!);
            await RequireOk(
                _adb.ShellAsync(serial,
                    "settings put secure enabled_accessibility_services '" +
                    string.Join(':', services) + "'", cancellationToken),
                "Could not enable the radio hardware-key service");
            await RequireOk(_adb.ShellAsync(serial, "settings put secure accessibility_enabled 1", cancellationToken),
                "Could not enable Android accessibility for the hardware keys");
            // Polls at 500, 1000, 1500 and 2000 ms after the enable writes, then moves on to the
            // next attempt.
            for (var poll = 0; poll < 4; poll++)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
                if (await HardwareKeyServiceReadyAsync(profile, serial, cancellationToken))
                {
                    log("Radio hardware-key service enabled and bound.");
                    return;
                }
            }
            // No retry log or extra delay after the last attempt; control goes straight to the
            // throw.
            if (attempt == HardwareKeyBindAttempts) break;
            log($"Hardware-key service has not bound; retrying ({attempt + 1}/{HardwareKeyBindAttempts})...");
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
        throw new InvalidOperationException(
            "Android did not bind the radio hardware-key service. Reconnect the radio and run Install again.");
    }

    /// <summary>
    /// All three conditions must hold: the component is in enabled_accessibility_services (short or
    /// expanded form), accessibility_enabled reads exactly "1", and dumpsys shows a bound record
    /// for it.
    /// </summary>
    private async Task<bool> HardwareKeyServiceReadyAsync(
        DeviceProfile profile, string serial, CancellationToken token)
    {
        var services = await _adb.ShellAsync(
            serial, "settings get secure enabled_accessibility_services", token);
        var enabled = await _adb.ShellAsync(serial, "settings get secure accessibility_enabled", token);
        if (services.ExitCode != 0 || enabled.ExitCode != 0 ||
            enabled.Output.Trim() != "1" || !services.Output.Trim().Split(':')
                .Any(service => SameServiceComponent(service.Trim(), profile.KeyAccessibilityService!)))
            return false;
        var result = await _adb.ShellAsync(
            serial, "dumpsys activity services " + profile.KeyAccessibilityService, token);
        return HardwareKeyServiceIsBound(result, profile.KeyAccessibilityService!);
    }

    /// <summary>
    /// Compares components after expanding the short form, so "com.a/.K" equals "com.a/com.a.K".
    /// The comparison is ordinal and case-sensitive. Values without a '/', or whose class does not
    /// start with '.', are compared as they are.
    /// </summary>
    private static bool SameServiceComponent(string left, string right)
    {
        static string Expand(string value)
        {
            var parts = value.Split('/', 2);
            return parts.Length != 2 || !parts[1].StartsWith('.') ? value :
                $"{parts[0]}/{parts[0]}{parts[1]}";
        }
        return string.Equals(Expand(left), Expand(right), StringComparison.Ordinal);
    }

    /// <summary>
    /// Finds each "* ServiceRecord{... pkg/cls}" line in the dumpsys output. The block for a
    /// matching record runs up to the next record or the end of the output. It counts as bound only
    /// if that block shows the accessibility bind permission, a ProcessRecord and
    /// requested/received/hasBound all true. Only the first matching record is checked.
    /// </summary>
    internal static bool HardwareKeyServiceIsBound(ProcessResult result, string component)
    {
        if (result.ExitCode != 0) return false;
        var records = Regex.Matches(
            result.Output,
            @"(?m)^[ \t]*\*[ \t]*ServiceRecord\{[^\r\n}]*\s(?<component>[A-Za-z0-9_.$]+/[A-Za-z0-9_.$]+)\}");
        for (var index = 0; index < records.Count; index++)
        {
            var record = records[index];
            if (!SameServiceComponent(record.Groups["component"].Value, component)) continue;
            // The next record's start index bounds the block, so text from a later service never
            // counts for this one.
            var end = index + 1 < records.Count ? records[index + 1].Index : result.Output.Length;
            var block = result.Output[record.Index..end];
            return block.Contains("permission=android.permission.BIND_ACCESSIBILITY_SERVICE", StringComparison.Ordinal) &&
                block.Contains("app=ProcessRecord{", StringComparison.Ordinal) &&
                Regex.IsMatch(block, @"requested=true\s+received=true\s+hasBound=true\b");
        }
        return false;
    }

    /// <summary>
    /// VoLTE is written in three places: the global setting, each subscription's siminfo row, and
    /// IMS enable for each known SIM slot. A readback then decides among three log outcomes. This
    /// never throws when Android refuses. The subscription list is queried once and reused for the
    /// roaming step.
    /// </summary>
    private async Task ConfigureCellularOptionsAsync(DeviceProfile profile, string serial,
        Action<string> log, CancellationToken cancellationToken)
    {
        log("Configuring cellular VoLTE and data-roaming preferences...");
        var subscriptions = await QueryTelephonySubscriptionsAsync(serial, cancellationToken);
        if (profile.EnableVolte)
        {
            var globalWrite = await _adb.ShellAsync(serial, "settings put global volte_vt_enabled 1",
                cancellationToken);
            var subscriptionWriteSucceeded = false;
            foreach (var subscription in subscriptions)
            {
                var subscriptionWrite = await _adb.ShellAsync(serial,
                    $"content update --uri content://telephony/siminfo --bind volte_vt_enabled:i:1 --where _id={subscription.SubscriptionId}",
                    cancellationToken);
                // The |= accumulation means one accepted subscription write is enough to report
                // the commands as completed.
                subscriptionWriteSucceeded |= CommandSucceeded(subscriptionWrite);
            }
            var slots = subscriptions.Where(subscription => subscription.SimSlot >= 0)
                .Select(subscription => subscription.SimSlot).Distinct().ToList();
            // With no known slot, for example when every subscription reports -1 or none were
            // found, slot 0 is tried.
            if (slots.Count == 0) slots.Add(0);
            var imsEnableSucceeded = false;
            foreach (var slot in slots)
            {
                var enable = await _adb.ShellAsync(serial, $"cmd phone ims enable -s {slot}", cancellationToken);
                imsEnableSucceeded |= CommandSucceeded(enable);
            }
            var globalReadback = await _adb.ShellAsync(serial, "settings get global volte_vt_enabled", cancellationToken);
            var globalConfirmed = string.Equals(globalReadback.Output.Trim(), "1", StringComparison.Ordinal);
            // The list is queried again after the writes. Any single subscription reporting
            // volte_vt_enabled 1 counts as confirmed.
            var subscriptionConfirmed = (await QueryTelephonySubscriptionsAsync(serial, cancellationToken))
                .Any(subscription => subscription.VolteEnabled == 1);
            if (globalConfirmed || subscriptionConfirmed)
                log("VoLTE enabled; Android preference readback is on.");
            else if (CommandSucceeded(globalWrite) || subscriptionWriteSucceeded || imsEnableSucceeded)
                log("VoLTE enable commands completed, but this firmware did not expose a verifiable preference readback.");
            else
                log("Warning: Android rejected the VoLTE enable commands. Enable VoLTE manually in the radio's mobile-network settings.");
            log("Note: the SIM carrier and radio firmware must also provision IMS before VoLTE can register.");
        }
        if (profile.EnableDataRoaming)
        {
            await EnableDataRoamingAsync(serial, subscriptions, log, cancellationToken);
        }
    }

    /// <summary>
    /// Writes data_roaming globally, as data_roaming{id} for each subscription, and into siminfo.
    /// It counts as confirmed when at least one subscription exists and every one reports 1, or
    /// when the global value reads 1 and no subscription reports 0. A subscription without the
    /// field (null) neither confirms nor rejects. For example, values 1 and null with global 1 give
    /// the success message.
    /// </summary>
    private async Task EnableDataRoamingAsync(string serial, IReadOnlyList<TelephonySubscription> subscriptions,
        Action<string> log, CancellationToken cancellationToken)
    {
        var globalWrite = await _adb.ShellAsync(serial, "settings put global data_roaming 1", cancellationToken);
        var subscriptionWriteSucceeded = false;
        foreach (var subscription in subscriptions)
        {
            var globalSubscriptionWrite = await _adb.ShellAsync(
                serial, $"settings put global data_roaming{subscription.SubscriptionId} 1", cancellationToken);
            var subscriptionWrite = await _adb.ShellAsync(serial,
                $"content update --uri content://telephony/siminfo --bind data_roaming:i:1 --where _id={subscription.SubscriptionId}",
                cancellationToken);
            // A subscription counts as written when either of its two writes passed
            // CommandSucceeded.
            subscriptionWriteSucceeded |= CommandSucceeded(globalSubscriptionWrite) || CommandSucceeded(subscriptionWrite);
        }
        var globalReadback = await _adb.ShellAsync(serial, "settings get global data_roaming", cancellationToken);
        var globalConfirmed = string.Equals(globalReadback.Output.Trim(), "1", StringComparison.Ordinal);
        var subscriptionAfter = await QueryTelephonySubscriptionsAsync(serial, cancellationToken);
        var subscriptionConfirmed = subscriptionAfter.Count > 0 &&
            subscriptionAfter.All(subscription => subscription.DataRoamingEnabled == 1);
        var subscriptionRejected = subscriptionAfter.Any(subscription => subscription.DataRoamingEnabled == 0);
        // Any subscription still reporting 0 triggers the Settings UI route. The state is
        // re-queried only when that route reports that it tapped the switch.
        if (subscriptionRejected)
        {
            log("The active SIM still reports data roaming off; using Android's mobile-network screen to enable it...");
            if (await EnableDataRoamingThroughSettingsUiAsync(serial, log, cancellationToken))
            {
                subscriptionAfter = await QueryTelephonySubscriptionsAsync(serial, cancellationToken);
                subscriptionConfirmed = subscriptionAfter.Count > 0 &&
                    subscriptionAfter.All(subscription => subscription.DataRoamingEnabled == 1);
                subscriptionRejected = subscriptionAfter.Any(subscription => subscription.DataRoamingEnabled == 0);
            }
        }
        if (subscriptionConfirmed || (globalConfirmed && !subscriptionRejected))
            log("Cellular data roaming enabled; Android preference readback is on.");
        else if (CommandSucceeded(globalWrite) || subscriptionWriteSucceeded)
            log("Data-roaming commands completed, but this firmware did not expose a verifiable preference readback.");
        else
            log("Warning: Android rejected the data-roaming commands. Enable data roaming manually in mobile-network settings.");
    }

    /// <summary>
    /// Reads siminfo rows from the content provider first. When no line with an _id parses, whether
    /// from an empty table or a failed command, it falls back to the "Active subscriptions" part of
    /// dumpsys isub.
    /// </summary>
    private async Task<IReadOnlyList<TelephonySubscription>> QueryTelephonySubscriptionsAsync(string serial, CancellationToken cancellationToken)
    {
        var result = await _adb.ShellAsync(serial, "content query --uri content://telephony/siminfo", cancellationToken);
        var providerRows = ParseSimInfo(result.Output);
        if (providerRows.Count > 0) return providerRows;
        var service = await _adb.ShellAsync(serial, "dumpsys isub", cancellationToken);
        return ParseSubscriptionService(service.Output);
    }

    /// <summary>
    /// Opens the data-roaming settings screen, finds the row titled "Roaming" that contains a
    /// switch, taps the row's center, and taps android:id/button1 if a dialog shows that button. It
    /// returns true once the tap is sent without checking the new state; the caller re-queries. A
    /// screen without that exact title, compared case-insensitively, gives false with a warning.
    /// </summary>
    private async Task<bool> EnableDataRoamingThroughSettingsUiAsync(string serial, Action<string> log, CancellationToken cancellationToken)
    {
        var opened = await _adb.ShellAsync(serial, "am start -a android.settings.DATA_ROAMING_SETTINGS", cancellationToken);
        if (!CommandSucceeded(opened)) return false;
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        try
        {
            var firstDump = await ReadUiHierarchyAsync(serial, "/sdcard/vallevio-installer-roaming.xml", cancellationToken);
            var roamingCenter = FindPreferenceCenter(firstDump, "Roaming");
            if (roamingCenter is null)
            {
                log("Warning: Android's Roaming switch was not found in the mobile-network screen.");
                return false;
            }
            // Coordinates come from the row's bounds, so the tap lands on the middle of the whole
            // row, not on the switch widget itself.
            await _adb.ShellAsync(serial, $"input tap {roamingCenter.X} {roamingCenter.Y}", cancellationToken);
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
            var confirmationDump = await ReadUiHierarchyAsync(serial, "/sdcard/vallevio-installer-roaming.xml", cancellationToken);
            var okCenter = FindResourceCenter(confirmationDump, "android:id/button1");
            if (okCenter is not null)
            {
                await _adb.ShellAsync(serial, $"input tap {okCenter.X} {okCenter.Y}", cancellationToken);
                await Task.Delay(TimeSpan.FromMilliseconds(700), cancellationToken);
            }
            // A missing confirmation button still returns true, for screens that toggle without a
            // dialog.
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            log("Warning: could not operate Android's data-roaming switch: " + exception.Message);
            return false;
        }
        finally
        {
            // CancellationToken.None lets the dump file be removed even after the caller cancels.
            await _adb.ShellAsync(serial, "rm -f /sdcard/vallevio-installer-roaming.xml", CancellationToken.None);
        }
    }

    /// <summary>
    /// Two separate shell calls, one to dump and one to cat the file. A failed dump, a failed read
    /// or an empty file all throw, and the caller turns that into a logged warning.
    /// </summary>
    private async Task<string> ReadUiHierarchyAsync(string serial, string remotePath, CancellationToken cancellationToken)
    {
        var dump = await _adb.ShellAsync(serial, "uiautomator dump " + remotePath, cancellationToken);
        if (!CommandSucceeded(dump)) throw new InvalidOperationException(dump.CombinedOutput.Trim());
        var read = await _adb.ShellAsync(serial, "cat " + remotePath, cancellationToken);
        if (!CommandSucceeded(read) || string.IsNullOrWhiteSpace(read.Output))
            throw new InvalidOperationException("Android returned an empty UI hierarchy.");
        return read.Output;
    }

    /// <summary>
    /// Each line with an _id=N becomes one subscription. Every key must follow the line start, a
    /// comma or whitespace, so "sim_id=5" is not mistaken for "_id=5". A missing sim_id gives slot
    /// -1, and missing VoLTE or roaming fields give null.
    /// </summary>
    internal static IReadOnlyList<TelephonySubscription> ParseSimInfo(string output)
    {
        var result = new List<TelephonySubscription>();
        foreach (var line in output.Splitlines())
        {
            var id = Regex.Match(line, @"(?:^|[,\s])_id=(\d+)");
            if (!id.Success) continue;
            var slot = Regex.Match(line, @"(?:^|[,\s])sim_id=(-?\d+)");
            var volte = Regex.Match(line, @"(?:^|[,\s])volte_vt_enabled=(-?\d+)");
            var roaming = Regex.Match(line, @"(?:^|[,\s])data_roaming=(-?\d+)");
            result.Add(new TelephonySubscription(int.Parse(id.Groups[1].Value),
                slot.Success ? int.Parse(slot.Groups[1].Value) : -1,
                volte.Success ? int.Parse(volte.Groups[1].Value) : null,
                roaming.Success ? int.Parse(roaming.Groups[1].Value) : null));
        }
        return result;
    }

    /// <summary>
    /// Only the text from "Active subscriptions:" up to "All subscriptions:", or to the end when
    /// that marker is missing, is parsed, so inactive entries are excluded. Without the first
    /// marker the result is empty. The field isEnhanced4GModeEnabled supplies the VoLTE value.
    /// </summary>
    internal static IReadOnlyList<TelephonySubscription> ParseSubscriptionService(string output)
    {
        var start = output.IndexOf("Active subscriptions:", StringComparison.Ordinal);
        if (start < 0) return Array.Empty<TelephonySubscription>();
        var end = output.IndexOf("All subscriptions:", start, StringComparison.Ordinal);
        var section = end > start ? output[start..end] : output[start..];
        var result = new List<TelephonySubscription>();
        foreach (var line in section.Splitlines())
        {
            var id = Regex.Match(line, @"SubscriptionInfoInternal: id=(\d+)");
            if (!id.Success) continue;
            var slot = Regex.Match(line, @"simSlotIndex=(-?\d+)");
            var volte = Regex.Match(line, @"isEnhanced4GModeEnabled=(-?\d+)");
            var roaming = Regex.Match(line, @"dataRoaming=(-?\d+)");
            result.Add(new TelephonySubscription(int.Parse(id.Groups[1].Value),
                slot.Success ? int.Parse(slot.Groups[1].Value) : -1,
                volte.Success ? int.Parse(volte.Groups[1].Value) : null,
                roaming.Success ? int.Parse(roaming.Groups[1].Value) : null));
        }
        return result;
    }

    /// <summary>
    /// Takes the first node whose text equals the title (case-insensitive). It then walks its
    /// ancestors from the nearest outward to the first one that holds an android:id/switch_widget
    /// descendant, and returns the center of that row's bounds. A null anywhere in the chain gives
    /// null.
    /// </summary>
    internal static UiPoint? FindPreferenceCenter(string xml, string title)
    {
        var document = System.Xml.Linq.XDocument.Parse(xml);
        var titleNode = document.Descendants("node").FirstOrDefault(node =>
            string.Equals(node.Attribute("text")?.Value, title, StringComparison.OrdinalIgnoreCase));
        var row = titleNode?.Ancestors("node").FirstOrDefault(node =>
            node.Descendants("node").Any(child =>
                string.Equals(child.Attribute("resource-id")?.Value, "android:id/switch_widget", StringComparison.Ordinal)));
        return ParseBoundsCenter(row?.Attribute("bounds")?.Value);
    }

    /// <summary>
    /// Returns the center of the first node whose resource-id matches exactly, or null when no node
    /// matches or its bounds do not parse.
    /// </summary>
    internal static UiPoint? FindResourceCenter(string xml, string resourceId)
    {
        var document = System.Xml.Linq.XDocument.Parse(xml);
        var node = document.Descendants("node").FirstOrDefault(candidate =>
            string.Equals(candidate.Attribute("resource-id")?.Value, resourceId, StringComparison.Ordinal));
        return ParseBoundsCenter(node?.Attribute("bounds")?.Value);
    }

    /// <summary>
    /// Parses "[left,top][right,bottom]" and returns the midpoint, using integer division. For
    /// example "[0,100][720,221]" gives (360,160). A null or any other format gives null.
    /// </summary>
    private static UiPoint? ParseBoundsCenter(string? bounds)
    {
        var match = Regex.Match(bounds ?? "", @"^\[(\d+),(\d+)\]\[(\d+),(\d+)\]$");
        if (!match.Success) return null;
        var left = int.Parse(match.Groups[1].Value);
        var top = int.Parse(match.Groups[2].Value);
        var right = int.Parse(match.Groups[3].Value);
        var bottom = int.Parse(match.Groups[4].Value);
        return new UiPoint((left + right) / 2, (top + bottom) / 2);
    }

    /// <summary>
    /// Stricter than an exit-code check: output containing any of the listed failure phrases
    /// (case-insensitive) counts as failure even with exit code 0.
    /// </summary>
    private static bool CommandSucceeded(ProcessResult result)
        => result.ExitCode == 0 && !ContainsCommandFailure(result.CombinedOutput);

    private static bool ContainsCommandFailure(string output)
        => output.Contains("SecurityException", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("Permission denied", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("Unknown command", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("Exception occurred", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Updates identities, the address book, SMS presets, POC options, AllStar, portable
    /// preferences and the server on an installed app, without reinstalling. Every validation,
    /// including a live AllStar check, runs before the device is touched. Existing settings are
    /// merged section by section, so sections not rebuilt here are kept. The app is force-stopped
    /// and relaunched after the write.
    /// </summary>
    public async Task UpdateMessagingAsync(MessagingUpdateSelection selection, Action<string> log, CancellationToken cancellationToken)
    {
        if (selection.RadioIdentities.Count == 0)
            throw new InvalidOperationException("Add at least one Radio ID preset before updating radio settings.");
        var profile = selection.Profile;
        var device = selection.Device;
        PortablePreferences.Validate(selection.Preferences);
        if (selection.Server is not null) ConfigurationFile.ValidateServer(selection.Server);
        await ValidateAllStarForWriteAsync(profile, device, selection.AllStar, log, cancellationToken);
        // A unique local path per call. It may never be created; File.Delete on a missing file
        // does not throw, so the finally block is harmless then.
        var tempFile = Path.Combine(Path.GetTempPath(), $"vallevio-poc-messaging-{Guid.NewGuid():N}.conf");
        log("Restarting ADB as root if supported on " + device.Serial + "...");
        await _adb.RootAsync(device.Serial, log, cancellationToken);
        if (await _adb.PackageUidAsync(device.Serial, profile.PackageName, cancellationToken) is null)
            throw new InvalidOperationException("VALLEVIO POC is not installed on this radio. Install it before updating the address book or SMS presets.");

        log("Reading existing VALLEVIO POC settings from the radio...");
        var existing = await ReadSettingsTextAsync(profile, device.Serial, cancellationToken) ?? "";
        // An unreadable file is allowed here, unlike in ReadMessagingAsync. The result then
        // contains only the sections built below.
        if (string.IsNullOrWhiteSpace(existing))
            log("No existing settings file was readable; writing messaging sections only.");
        var activeRadioId = ResolveActiveRadioId(selection.RadioIdentities, selection.ActiveRadioId);
        // The existing clientInstanceId is reused when valid, so an update keeps the radio's
        // identity instance.
        var clientInstanceId = ResolveClientInstanceId(existing);
        var text = ReplaceSection(existing, "identity", BuildIdentitySection(activeRadioId, clientInstanceId));
        text = ReplaceSection(text, "radioIdentities", BuildRadioIdentitiesSection(selection.RadioIdentities));
        text = ReplaceSection(text, "addressBook", BuildAddressBookSection(selection.AddressBook));
        text = ReplaceSection(text, "smsTemplates", BuildSmsTemplatesSection(selection.SmsTemplates));
        text = ReplaceSection(text, "pocOptions", BuildPocOptionsSection(selection.PocOptions));
        // Runs after the other replacements. A null AllStar leaves whatever [allstar] section the
        // radio already had.
        text = MergeAllStar(text, selection.AllStar);
        text = MergePortableSettings(text, profile, selection.Preferences, selection.Server);
        try
        {
            log("Writing Radio ID presets, address book, SMS presets, and POC options to the radio...");
            // Checks the merged text, so a password that is already on the radio and kept because
            // AllStar was null also forces the private transport.
            if (HasAllStarPassword(text)) await WritePrivateSettingsAsync(profile, device.Serial, text, cancellationToken);
            else
            {
                await File.WriteAllTextAsync(tempFile, text, Utf8WithoutBom, cancellationToken);
                await RequireOk(_adb.PushAsync(device.Serial, tempFile, RemoteTemp, cancellationToken), "Settings push failed");
                // The hash is taken from the bytes on disk, UTF-8 without BOM, which are exactly
                // the bytes pushed to RemoteTemp.
                var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(tempFile, cancellationToken)));
                await InstallStagedSettingsAsync(profile, device.Serial, hash, log, cancellationToken);
            }

            log("Restarting VALLEVIO POC so the updated presets are loaded...");
            // The startup change runs before the force-stop, while the app is still running.
            if (profile.AllowAutoStart && selection.AutoStart.HasValue)
                await ConfigureAutoStartAsync(profile, device.Serial, selection.AutoStart.Value, log, cancellationToken);
            await _adb.ShellAsync(device.Serial, $"am force-stop {profile.PackageName}", cancellationToken);
            await _adb.ShellAsync(device.Serial, $"monkey -p {profile.PackageName} 1", cancellationToken);
            if (!string.IsNullOrWhiteSpace(profile.KeyAccessibilityService))
                await EnableHardwareKeyServiceAsync(profile, device.Serial, log, cancellationToken);
            log("Radio ID preset, address-book, SMS, and POC options update complete.");
        }
        finally { File.Delete(tempFile); }
    }

    /// <summary>
    /// Read-only counterpart of UpdateMessagingAsync. It throws when no settings are readable and
    /// otherwise parses every messaging-related section. An invalid AllStar preset list also
    /// throws, from inside the parser.
    /// </summary>
    public async Task<MessagingSettings> ReadMessagingAsync(DeviceProfile profile, AdbDevice device, Action<string> log, CancellationToken cancellationToken)
    {
        var remotePath = SettingsRemotePath(profile);
        log("Restarting ADB as root if supported on " + device.Serial + "...");
        await _adb.RootAsync(device.Serial, log, cancellationToken);
        log("Reading existing Radio ID presets, address book, SMS presets, and POC options from the radio...");
        var text = await ReadSettingsTextAsync(profile, device.Serial, cancellationToken);
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("Could not read existing settings from " + remotePath + ". Install and start VALLEVIO POC first.");
        return ParseMessagingSettings(text);
    }

    /// <summary>
    /// Each Wi-Fi operation gets a fresh 32-hex-digit request ID and its own wait: 15 s for status,
    /// 20 s for scan and forget, 60 s for configure.
    /// </summary>
    public Task<WifiProvisionResult> ReadWifiStatusAsync(DeviceProfile profile, AdbDevice device,
        Action<string> log, CancellationToken cancellationToken)
        => ExecuteWifiRequestAsync(profile, device, new WifiProvisionRequest {
            RequestId = Guid.NewGuid().ToString("N"),
            Action = "status"
        }, TimeSpan.FromSeconds(15), log, cancellationToken);

    public Task<WifiProvisionResult> ScanWifiAsync(DeviceProfile profile, AdbDevice device,
        Action<string> log, CancellationToken cancellationToken)
        => ExecuteWifiRequestAsync(profile, device, new WifiProvisionRequest {
            RequestId = Guid.NewGuid().ToString("N"),
            Action = "scan"
        }, TimeSpan.FromSeconds(20), log, cancellationToken);

    /// <summary>
    /// The SSID is trimmed and must be 1 to 32 characters long; this counts characters, not UTF-8
    /// bytes. Security is lowercased and must be "open" or "wpa2". A WPA2 password must be 8 to 63
    /// characters and is not trimmed. An open network sends an empty password.
    /// </summary>
    public Task<WifiProvisionResult> ConfigureWifiAsync(DeviceProfile profile, AdbDevice device,
        string ssid, string security, string password, bool hidden, bool replaceManaged,
        Action<string> log, CancellationToken cancellationToken)
    {
        ssid = ssid.Trim();
        security = security.Trim().ToLowerInvariant();
        if (ssid.Length is < 1 or > 32)
            throw new InvalidOperationException("Enter a Wi-Fi network name containing 1 to 32 characters.");
        if (security is not ("open" or "wpa2"))
            throw new InvalidOperationException("Only open and WPA2 Wi-Fi networks are supported.");
        if (security == "wpa2" && password.Length is < 8 or > 63)
            throw new InvalidOperationException("WPA2 passwords must contain 8 to 63 characters.");
        return ExecuteWifiRequestAsync(profile, device, new WifiProvisionRequest {
            RequestId = Guid.NewGuid().ToString("N"),
            Action = "configure",
            Ssid = ssid,
            Security = security,
            Password = security == "wpa2" ? password : "",
            Hidden = hidden,
            ReplaceManaged = replaceManaged
        }, TimeSpan.FromSeconds(60), log, cancellationToken);
    }

    /// <summary>
    /// Blank names are rejected; others are sent trimmed.
    /// </summary>
    public Task<WifiProvisionResult> ForgetWifiAsync(DeviceProfile profile, AdbDevice device,
        string ssid, Action<string> log, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(ssid))
            throw new InvalidOperationException("Select an VALLEVIO-managed Wi-Fi network to forget.");
        return ExecuteWifiRequestAsync(profile, device, new WifiProvisionRequest {
            RequestId = Guid.NewGuid().ToString("N"),
            Action = "forget",
            Ssid = ssid.Trim()
        }, TimeSpan.FromSeconds(20), log, cancellationToken);
    }

    /// <summary>
    /// Writes the request JSON locally and pushes it, then first tries to copy it into the app's
    /// private files/provision through run-as, clearing any old result. If that chain fails, it
    /// stages the request in the external provision directory and calls the provider; otherwise it
    /// sends the broadcast. It then polls the matching result file every 500 ms until the deadline.
    /// Cleanup of local and remote copies always runs.
    /// </summary>
    private async Task<WifiProvisionResult> ExecuteWifiRequestAsync(DeviceProfile profile,
        AdbDevice device, WifiProvisionRequest request, TimeSpan timeout,
        Action<string> log, CancellationToken cancellationToken)
    {
        if (await _adb.PackageUidAsync(device.Serial, profile.PackageName, cancellationToken) is null)
            throw new InvalidOperationException("VALLEVIO POC is not installed on this radio. Install or update it before configuring Wi-Fi.");
        var tempFile = Path.Combine(Path.GetTempPath(), $"vallevio-wifi-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(tempFile, JsonSerializer.Serialize(request, Json.Options),
            Utf8WithoutBom, cancellationToken);
        try
        {
            log(request.Action switch
            {
                "scan" => "Requesting a Wi-Fi scan from the radio...",
                "configure" => "Sending the one-time Wi-Fi configuration to the radio...",
                "forget" => "Requesting removal of the VALLEVIO-managed Wi-Fi network...",
                _ => "Reading Wi-Fi status from the radio..."
            });
            await RequireOk(_adb.PushAsync(device.Serial, tempFile, RemoteWifiTemp, cancellationToken),
                "Wi-Fi request upload failed");
            var direct = await _adb.ShellAsync(device.Serial,
                $"run-as {profile.PackageName} rm -f '{WifiResultRelativePath}' && " +
                $"run-as {profile.PackageName} mkdir -p 'files/provision' && " +
                $"run-as {profile.PackageName} cp '{RemoteWifiTemp}' '{WifiRequestRelativePath}' && " +
                $"run-as {profile.PackageName} chmod 600 '{WifiRequestRelativePath}'",
                cancellationToken);
            // Any nonzero exit from the run-as chain, at whichever step, switches the whole
            // request, including result polling and cleanup, to the provider path.
            var useProvisionProvider = direct.ExitCode != 0;
            var externalDirectory = ExternalProvisionDirectory(profile);
            var externalRequest = externalDirectory + "/" + WifiRequestFile;
            var externalResult = externalDirectory + "/" + WifiResultFile;
            if (useProvisionProvider)
            {
                log("Private Wi-Fi access is unavailable; using the protected provisioning service.");
                await RequireOk(_adb.ShellAsync(device.Serial,
                    $"mkdir -p '{externalDirectory}' && rm -f '{externalRequest}' '{externalResult}' && " +
                    $"cp '{RemoteWifiTemp}' '{externalRequest}' && chmod 644 '{externalRequest}'",
                    cancellationToken), "Could not stage the Wi-Fi request for the provisioning service");
                var start = await _adb.ShellAsync(device.Serial,
                    $"content call --uri content://{profile.PackageName}.provision --method startWifiProvision",
                    cancellationToken);
                // The provider reply must contain status=ok (case-insensitive) as well as exit 0.
                if (start.ExitCode != 0 || !start.CombinedOutput.Contains("status=ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Could not start Wi-Fi provisioning: " + start.CombinedOutput.Trim());
            }
            else
            {
                await RequireOk(_adb.ShellAsync(device.Serial,
                    $"am broadcast -a {WifiProvisionAction} " +
                    $"-n {profile.PackageName}/.WifiProvisionReceiver", cancellationToken),
                    "Could not start Wi-Fi provisioning");
            }
            // The staging copy is removed as soon as the app has been started. The request now
            // lives only in the app or external directory.
            await _adb.ShellAsync(device.Serial, $"rm -f '{RemoteWifiTemp}'", cancellationToken);
            // The deadline is wall-clock time, so the time spent in each shell read counts against
            // the timeout.
            var deadline = DateTimeOffset.UtcNow + timeout;
            while (DateTimeOffset.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var read = await _adb.ShellAsync(device.Serial,
                    useProvisionProvider
                        ? "cat '" + externalResult + "'"
                        : $"run-as {profile.PackageName} cat '{WifiResultRelativePath}'",
                    cancellationToken);
                if (read.ExitCode == 0 && !string.IsNullOrWhiteSpace(read.Output))
                {
                    try
                    {
                        var result = JsonSerializer.Deserialize<WifiProvisionResult>(read.Output, Json.Options);
                        // Only a result carrying this request's ID is accepted. A null result or
                        // one left by another request keeps the loop polling.
                        if (result?.RequestId == request.RequestId)
                        {
                            await _adb.ShellAsync(device.Serial,
                                useProvisionProvider
                                    ? $"rm -f '{externalRequest}' '{externalResult}'"
                                    : $"run-as {profile.PackageName} rm -f '{WifiResultRelativePath}'",
                                cancellationToken);
                            // Result files are deleted before a failure is thrown, so a failed
                            // result is not left behind for a later read.
                            if (!result.Success)
                                throw new InvalidOperationException(
                                    string.IsNullOrWhiteSpace(result.Message)
                                        ? "Wi-Fi operation failed: " + result.Status
                                        : result.Message);
                            return result;
                        }
                    }
                    catch (JsonException) { /* The radio may have been caught mid-write. */ }
                }
                // The delay honors the caller's token, so cancellation also ends the wait here.
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
            }
            throw new TimeoutException("The radio did not return a Wi-Fi provisioning result.");
        }
        finally
        {
            try
            {
                // The file is truncated before it is deleted, so if deletion fails, the request
                // JSON, which can hold the WPA2 password, no longer remains in it.
                await File.WriteAllBytesAsync(tempFile, Array.Empty<byte>(), CancellationToken.None);
                File.Delete(tempFile);
            }
            catch { /* Best-effort local cleanup. */ }
            // External paths are removed on both transport paths; rm -f tolerates files that do
            // not exist. CancellationToken.None keeps this running after a cancellation.
            var cleanupPaths = $"'{RemoteWifiTemp}' '{ExternalProvisionDirectory(profile)}/{WifiRequestFile}' " +
                $"'{ExternalProvisionDirectory(profile)}/{WifiResultFile}'";
            await _adb.ShellAsync(device.Serial, $"rm -f {cleanupPaths}", CancellationToken.None);
        }
    }

    /// <summary>
    /// Builds a complete settings file from scratch rather than merging. Only clientInstanceId, the
    /// stored noise-reduction flag and, when the selection has none, the existing [allstar] section
    /// are carried over from the radio. Portable preferences are merged last. The file is then
    /// written through the private transport if it contains an AllStar password, or staged and
    /// installed otherwise.
    /// </summary>
    private async Task WriteSettingsAsync(InstallSelection selection, Action<string> log, CancellationToken cancellationToken)
    {
        var profile = selection.Profile;
        var radioId = ResolveActiveRadioId(selection.RadioIdentities, selection.ActiveRadioId);
        var server = selection.Server;
        var tempFile = Path.Combine(Path.GetTempPath(), $"vallevio-poc-{Guid.NewGuid():N}.conf");
        // Unreadable settings become an empty string, so a first install gets a new
        // clientInstanceId and the default audio and AllStar values.
        var existingSettings = await ReadSettingsTextAsync(profile, selection.Device.Serial, cancellationToken) ?? "";
        var clientInstanceId = ResolveClientInstanceId(existingSettings);
        var text = new StringBuilder();
        text.Append(BuildIdentitySection(radioId, clientInstanceId));
        text.AppendLine();
        text.Append(BuildRadioIdentitiesSection(selection.RadioIdentities));
        text.AppendLine();
        text.AppendLine("[server]");
        // Server values are written as given, without QtIniValueCodec encoding.
        text.AppendLine($"host={server.Host}");
        text.AppendLine($"controlPort={server.ControlPort}");
        text.AppendLine($"rtpHost={server.Host}");
        text.AppendLine($"rtpPort={server.RtpPort}");
        text.AppendLine($"apiUrl={server.ApiUrl}");
        text.AppendLine();
        text.AppendLine("[location]");
        text.AppendLine("gpsEnabled=true");
        text.AppendLine();
        text.AppendLine("[screen]");
        // Profile-specific defaults. The udo-8900 profile turns screen sleep off and uses the
        // dayNight function action; the other profiles keep sleep on and use callChannel.
        text.AppendLine($"sleepEnabled={(profile.Id == "udo-8900-android81-armv7" ? "false" : "true")}");
        text.AppendLine("timeoutMs=30000");
        if (profile.ActivateDeviceAdmin)
        {
            // Only profiles that activate device admin get these two screen keys.
            text.AppendLine("deviceSleepTimeoutMs=0");
            text.AppendLine("stayAwakeOnExternalPower=true");
        }
        text.AppendLine();
        text.AppendLine("[display]");
        text.AppendLine("mode=auto");
        if (profile.Id is "udo-8900-android81-armv7" or "anysecu-w2pro-android11-armv7")
            text.AppendLine("rotation=0");
        text.AppendLine();
        text.Append(BuildAudioDefaultsSection(profile, existingSettings));
        text.AppendLine();
        text.AppendLine("[function]");
        text.AppendLine($"action={(profile.Id == "udo-8900-android81-armv7" ? "dayNight" : "callChannel")}");
        text.AppendLine();
        text.Append(BuildAddressBookSection(selection.AddressBook));
        text.AppendLine();
        text.Append(BuildSmsTemplatesSection(selection.SmsTemplates));
        text.AppendLine();
        text.Append(BuildPocOptionsSection(selection.PocOptions));
        // Validation happens after the text is built but before anything is written, so a rejected
        // AllStar account leaves the radio unchanged.
        await ValidateAllStarForWriteAsync(profile, selection.Device, selection.AllStar, log, cancellationToken);
        // Without a selection, the radio's own AllStar section is kept, password included. An
        // invalid stored preset list throws here and stops the install before the write.
        var allStar = selection.AllStar ?? ParseAllStar(ParseIniSections(existingSettings).TryGetValue("allstar", out var allStarSection)
            ? allStarSection : new Dictionary<string, string>());
        text.AppendLine();
        text.Append(BuildAllStarSection(allStar));
        // No server argument is passed here, because the [server] section was already written in
        // full above.
        var output = MergePortableSettings(text.ToString(), profile, selection.Preferences);
        // A non-empty password selects the provider's private transport, so the password never
        // passes through the staging file.
        if (allStar.Password.Length > 0)
            await WritePrivateSettingsAsync(profile, selection.Device.Serial, output, cancellationToken);
        else
        {
            await File.WriteAllTextAsync(tempFile, output, Utf8WithoutBom, cancellationToken);
            try
            {
                await RequireOk(_adb.PushAsync(selection.Device.Serial, tempFile, RemoteTemp, cancellationToken), "Settings push failed");
                var hash = Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(tempFile, cancellationToken)));
                await InstallStagedSettingsAsync(profile, selection.Device.Serial, hash, log, cancellationToken);
            }
            finally { File.Delete(tempFile); }
        }
    }

    /// <summary>
    /// Tries three read methods in turn: cat of the absolute path, which works when the shell or
    /// root can read the app directory; run-as with the relative path; then the provider. Output
    /// that is empty or only whitespace counts as a failed method. Null means all three failed.
    /// </summary>
    private async Task<string?> ReadSettingsTextAsync(DeviceProfile profile, string serial, CancellationToken cancellationToken)
    {
        var appReadable = await _adb.ShellAsync(serial, $"cat '{SettingsRemotePath(profile)}'", cancellationToken);
        if (appReadable.ExitCode == 0 && !string.IsNullOrWhiteSpace(appReadable.Output)) return appReadable.Output;
        var runAsReadable = await _adb.ShellAsync(serial,
            $"run-as {profile.PackageName} cat '{SettingsRelativePath()}'", cancellationToken);
        if (runAsReadable.ExitCode == 0 && !string.IsNullOrWhiteSpace(runAsReadable.Output))
            return runAsReadable.Output;
        return await ReadSettingsThroughProviderAsync(profile, serial, cancellationToken);
    }

    /// <summary>
    /// First tries a direct copy into the app's data directory, which needs root-level shell
    /// access, followed by chown -R of files/settings to the package UID, since the copy belongs to
    /// the shell user. Next it tries run-as, which copies as the app user. Last it uses the
    /// provider. The hash is used only by the provider method.
    /// </summary>
    private async Task InstallStagedSettingsAsync(DeviceProfile profile, string serial, string sha256,
        Action<string> log, CancellationToken cancellationToken)
    {
        var remoteDir = SettingsRemoteDir(profile);
        var remotePath = SettingsRemotePath(profile);
        var implicitInstall = await _adb.ShellAsync(serial,
            $"mkdir -p '{remoteDir}' && cp '{RemoteTemp}' '{remotePath}' && chmod 660 '{remotePath}'",
            cancellationToken);
        if (implicitInstall.ExitCode == 0)
        {
            var uid = await _adb.PackageUidAsync(serial, profile.PackageName, cancellationToken);
            // The file is already copied at this point, but without a UID it would keep the wrong
            // owner, so this is treated as a failure.
            if (uid is null)
                throw new InvalidOperationException("Settings were copied, but the installed app UID could not be determined.");
            await RequireOk(_adb.ShellAsync(serial,
                $"chown -R {uid}:{uid} '/data/data/{profile.PackageName}/files/settings'",
                cancellationToken), "Settings ownership update failed");
            return;
        }
        var runAsInstall = await _adb.ShellAsync(serial,
            $"run-as {profile.PackageName} mkdir -p '{SettingsRelativeDir()}' && " +
            $"run-as {profile.PackageName} cp '{RemoteTemp}' '{SettingsRelativePath()}' && " +
            $"run-as {profile.PackageName} chmod 660 '{SettingsRelativePath()}'",
            cancellationToken);
        if (runAsInstall.ExitCode == 0) return;
        log("Private settings access is unavailable; using the protected provisioning service.");
        await InstallSettingsThroughProviderAsync(profile, serial, sha256, cancellationToken);
    }

    /// <summary>
    /// The private transport needs both the provider capability and a content tool that supports
    /// "content write". The file is fed to the provider with shell input redirection from
    /// RemoteTemp, then imported with its hash. Devices lacking either need take the legacy
    /// external-file import.
    /// </summary>
    internal async Task InstallSettingsThroughProviderAsync(DeviceProfile profile, string serial, string sha256,
        CancellationToken cancellationToken)
    {
        if (await HasPrivateSettingsTransportAsync(profile, serial, cancellationToken, requireWrite: true))
        {
            var uri = $"content://{profile.PackageName}.provision";
            var write = await _adb.ShellAsync(serial,
                $"content write --uri {uri}/settings-import < '{RemoteTemp}'", cancellationToken);
            if (!ContentCommandSucceeded(write))
                throw new InvalidOperationException("Could not transfer settings to the app: " + write.CombinedOutput.Trim());
            RequireProviderOk(await _adb.ShellAsync(serial,
                $"content call --uri {uri} --method importPrivateSettings --arg {sha256}", cancellationToken));
            await _adb.ShellAsync(serial, $"rm -f '{RemoteTemp}'", cancellationToken);
            return;
        }

        await InstallLegacySettingsThroughProviderAsync(profile, serial, cancellationToken);
    }

    /// <summary>
    /// Copies the staged file into the external provision directory with mode 644, then asks the
    /// provider's importSettings to read it. The finally block removes the import copy and
    /// RemoteTemp with a 3-second token and swallows errors, so the install error is the one
    /// reported.
    /// </summary>
    internal async Task InstallLegacySettingsThroughProviderAsync(DeviceProfile profile, string serial,
        CancellationToken cancellationToken)
    {
        var directory = ExternalProvisionDirectory(profile);
        var importPath = $"{directory}/{SettingsImportFile}";
        try
        {
            await RequireOk(_adb.ShellAsync(serial,
                $"mkdir -p '{directory}' && rm -f '{importPath}' && " +
                $"cp '{RemoteTemp}' '{importPath}' && chmod 644 '{importPath}'",
                cancellationToken), "Could not stage settings for the provisioning service");
            RequireProviderOk(await _adb.ShellAsync(serial,
                "content call --uri content://" + profile.PackageName + ".provision --method importSettings",
                cancellationToken));
        }
        finally
        {
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await _adb.ShellAsync(serial, $"rm -f '{importPath}' '{RemoteTemp}'", cleanup.Token); }
            catch (Exception) { /* A failed install already has the more useful diagnostic. */ }
        }
    }

    /// <summary>
    /// Private transport: reads the settings-export stream directly. Legacy: asks the provider to
    /// export into the external directory, then reads and deletes that file. Every failure returns
    /// null instead of throwing, so ReadSettingsTextAsync can report one combined outcome.
    /// </summary>
    internal async Task<string?> ReadSettingsThroughProviderAsync(DeviceProfile profile, string serial,
        CancellationToken cancellationToken)
    {
        if (await HasPrivateSettingsTransportAsync(profile, serial, cancellationToken))
        {
            var result = await _adb.ShellAsync(serial,
                $"content read --uri content://{profile.PackageName}.provision/settings-export", cancellationToken);
            return ContentCommandSucceeded(result) && !string.IsNullOrWhiteSpace(result.Output) ? result.Output : null;
        }

        var directory = ExternalProvisionDirectory(profile);
        var exportPath = $"{directory}/{SettingsExportFile}";
        var prepare = await _adb.ShellAsync(serial,
            $"mkdir -p '{directory}' && rm -f '{exportPath}'", cancellationToken);
        if (prepare.ExitCode != 0) return null;
        var request = await _adb.ShellAsync(serial,
            "content call --uri content://" + profile.PackageName + ".provision --method exportSettings",
            cancellationToken);
        if (request.ExitCode != 0 || !request.CombinedOutput.Contains("status=ok", StringComparison.OrdinalIgnoreCase))
            return null;
        var read = await _adb.ShellAsync(serial, $"cat '{exportPath}'", cancellationToken);
        // The export copy is deleted right after the read, whether or not the read succeeded.
        await _adb.ShellAsync(serial, $"rm -f '{exportPath}'", cancellationToken);
        return read.ExitCode == 0 && !string.IsNullOrWhiteSpace(read.Output) ? read.Output : null;
    }

    /// <summary>
    /// Needs an ok reply that advertises settingsTransport=private-v1. With requireWrite set, it
    /// also runs the bare content command and checks its usage text for write support.
    /// </summary>
    private async Task<bool> HasPrivateSettingsTransportAsync(DeviceProfile profile, string serial, CancellationToken cancellationToken, bool requireWrite = false)
    {
        var status = await _adb.ShellAsync(serial,
            "content call --uri content://" + profile.PackageName + ".provision --method getCapabilities",
            cancellationToken);
        if (!ContentCommandSucceeded(status) || !status.Output.Contains("status=ok", StringComparison.Ordinal)
            || !status.Output.Contains("settingsTransport=private-v1", StringComparison.Ordinal)) return false;
        return !requireWrite || ContentToolSupportsWrite(await _adb.ShellAsync(serial, "content", cancellationToken));
    }

    /// <summary>
    /// Looks for a usage line such as "usage: adb shell content write --uri &lt;URI&gt;", matching
    /// case-insensitively at the start of any line. The "adb shell" prefix is optional.
    /// </summary>
    internal static bool ContentToolSupportsWrite(ProcessResult help)
        => help.ExitCode == 0 && Regex.IsMatch(
            help.CombinedOutput, @"(?im)^\s*usage:\s+(?:adb\s+shell\s+)?content\s+write\s+--uri\b");

    /// <summary>
    /// Stricter than CommandSucceeded. Any text on stderr fails, as does a provider error or an
    /// "[ERROR]" line printed on stdout with exit code 0.
    /// </summary>
    internal static bool ContentCommandSucceeded(ProcessResult result)
        => result.ExitCode == 0 && string.IsNullOrWhiteSpace(result.Error) &&
            !result.Output.StartsWith("Error while accessing provider:", StringComparison.OrdinalIgnoreCase) &&
            !Regex.IsMatch(result.Output, @"(?im)^\s*\[ERROR\]");

    /// <summary>
    /// Requires status=ok as a whole entry after "{" or a comma and followed by a comma or "}", so
    /// "status=okay" is rejected. The thrown message includes the raw output.
    /// </summary>
    internal static void RequireProviderOk(ProcessResult result)
    {
        if (!ContentCommandSucceeded(result) || !Regex.IsMatch(result.Output, @"(?:\{|,\s*)status=ok(?:,|\})"))
            throw new InvalidOperationException("The radio rejected the settings update: " + result.CombinedOutput.Trim());
    }

    /// <summary>
    /// Checks only the exit code. Failure text on stdout with exit 0 still counts as success here.
    /// </summary>
    private static async Task RequireOk(Task<ProcessResult> task, string failureMessage)
    {
        var result = await task;
        if (result.ExitCode != 0)
            throw new InvalidOperationException(failureMessage + ": " + result.CombinedOutput);
    }

    /// <summary>
    /// The absolute path and the run-as relative path below must name the same file; change them
    /// together. The file name contains a space, which is why every shell use quotes it.
    /// </summary>
    private static string SettingsRemoteDir(DeviceProfile profile)
        => $"/data/data/{profile.PackageName}/files/settings/VALLEVIO";

    private static string SettingsRemotePath(DeviceProfile profile)
        => $"{SettingsRemoteDir(profile)}/VALLEVIO POC.conf";

    private static string SettingsRelativeDir()
        => "files/settings/VALLEVIO";

    private static string SettingsRelativePath()
        => $"{SettingsRelativeDir()}/VALLEVIO POC.conf";

    /// <summary>
    /// Per-package external directory under /sdcard, which the shell user can read and write
    /// without root. The legacy provider methods and the Wi-Fi fallback exchange files here.
    /// </summary>
    private static string ExternalProvisionDirectory(DeviceProfile profile)
        => $"/sdcard/Android/data/{profile.PackageName}/files/provision";

    /// <summary>
    /// Always enables the talk-permit tone. The two listed profiles also get a noise-reduction key,
    /// named per profile. Its value comes from the existing [audio] section when bool.TryParse
    /// accepts it, and is true otherwise. For example, an existing "p50NoiseReductionEnabled=false"
    /// is written back as false.
    /// </summary>
    internal static string BuildAudioDefaultsSection(DeviceProfile profile, string existingSettings)
    {
        var section = new StringBuilder();
        section.AppendLine("[audio]");
        section.AppendLine("talkPermitToneEnabled=true");
        if (profile.Id is "hytera-p50-android12-armv7" or "uniwa-f400-android15-arm64")
        {
            var key = profile.Id == "hytera-p50-android12-armv7"
                ? "p50NoiseReductionEnabled"
                : "f400NoiseReductionEnabled";
            var sections = ParseIniSections(existingSettings);
            var enabled = true;
            if (sections.TryGetValue("audio", out var audio)
                && bool.TryParse(ReadValue(audio, key), out var stored))
                enabled = stored;
            section.AppendLine($"{key}={(enabled ? "true" : "false")}");
        }
        return section.ToString();
    }

    /// <summary>
    /// radioId and clientInstanceId are written without encoding; IsValidClientInstanceId limits
    /// the latter to characters that need none.
    /// </summary>
    private static string BuildIdentitySection(int radioId, string clientInstanceId)
    {
        var section = new StringBuilder();
        section.AppendLine("[identity]");
        section.AppendLine($"radioId={radioId}");
        section.AppendLine($"clientInstanceId={clientInstanceId}");
        return section.ToString();
    }

    /// <summary>
    /// An existing ID is kept only if it passes IsValidClientInstanceId. Otherwise a new GUID in
    /// "D" form is used: 36 characters of hex digits and hyphens, which passes the same check.
    /// </summary>
    private static string ResolveClientInstanceId(string settingsText)
    {
        if (ParseIniSections(settingsText).TryGetValue("identity", out var section))
        {
            var existing = ReadValue(section, "clientInstanceId");
            if (IsValidClientInstanceId(existing))
                return existing;
        }
        return Guid.NewGuid().ToString("D");
    }

    /// <summary>
    /// 16 to 64 characters long, using only ASCII letters, digits, '_' or '-'.
    /// </summary>
    private static bool IsValidClientInstanceId(string value)
        => value.Length is >= 16 and <= 64 &&
            value.All(character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z'
                or >= '0' and <= '9' or '_' or '-');

    /// <summary>
    /// Writes a 1-based indexed array with a size key. Two entries give keys 1\callsign, 1\name,
    /// 1\radioId, 2\callsign and so on, then size=2. Callsigns are uppercased, and RadioId is
    /// written as a bare number.
    /// </summary>
    internal static string BuildRadioIdentitiesSection(IReadOnlyList<RadioIdentityEntry> identities)
    {
        var section = new StringBuilder();
        section.AppendLine("[radioIdentities]");
        for (var index = 0; index < identities.Count; index++)
        {
            var prefix = $"{index + 1}\\";
            var identity = identities[index];
            section.AppendLine($"{prefix}callsign={QtIniValueCodec.EncodeScalar(identity.Callsign.ToUpperInvariant(), false)}");
            section.AppendLine($"{prefix}name={QtIniValueCodec.EncodeScalar(identity.Name, false)}");
            section.AppendLine($"{prefix}radioId={identity.RadioId}");
        }
        section.AppendLine($"size={identities.Count}");
        return section.ToString();
    }

    /// <summary>
    /// Same indexed layout. The label key repeats the uppercased callsign, and the parser does not
    /// read it back.
    /// </summary>
    internal static string BuildAddressBookSection(IReadOnlyList<AddressBookEntry> addressBook)
    {
        var section = new StringBuilder();
        section.AppendLine("[addressBook]");
        for (var index = 0; index < addressBook.Count; index++)
        {
            var prefix = $"{index + 1}\\";
            var entry = addressBook[index];
            section.AppendLine($"{prefix}callsign={QtIniValueCodec.EncodeScalar(entry.Callsign.ToUpperInvariant(), false)}");
            section.AppendLine($"{prefix}label={QtIniValueCodec.EncodeScalar(entry.Callsign.ToUpperInvariant(), false)}");
            section.AppendLine($"{prefix}name={QtIniValueCodec.EncodeScalar(entry.Name, false)}");
            section.AppendLine($"{prefix}radioId={entry.RadioId}");
        }
        section.AppendLine($"size={addressBook.Count}");
        return section.ToString();
    }

    /// <summary>
    /// Templates are written as is, including blank ones. ParseSmsTemplates drops blank text when
    /// reading back.
    /// </summary>
    internal static string BuildSmsTemplatesSection(IReadOnlyList<SmsTemplateEntry> templates)
    {
        var section = new StringBuilder();
        section.AppendLine("[smsTemplates]");
        for (var index = 0; index < templates.Count; index++)
            section.AppendLine($"{index + 1}\\text={QtIniValueCodec.EncodeScalar(templates[index].Text, false)}");
        section.AppendLine($"size={templates.Count}");
        return section.ToString();
    }

    /// <summary>
    /// The 1024-character limit applies to ToWireText, not to the encoded section, and an oversized
    /// set throws before anything is written.
    /// </summary>
    private static string BuildPocOptionsSection(PocSetupOptions options)
    {
        if (options.ToWireText().Length > 1024)
            throw new InvalidOperationException("POC setup options are limited to 1024 characters.");
        var section = new StringBuilder();
        section.AppendLine("[pocOptions]");
        section.AppendLine($"scanInclude={QtIniValueCodec.EncodeScalar(options.ScanIncludeText, false)}");
        section.AppendLine($"scanExclude={QtIniValueCodec.EncodeScalar(options.ScanExcludeText, false)}");
        section.AppendLine($"tgInclude={QtIniValueCodec.EncodeScalar(options.TgIncludeText, false)}");
        section.AppendLine($"tgExclude={QtIniValueCodec.EncodeScalar(options.TgExcludeText, false)}");
        return section.ToString();
    }

    /// <summary>
    /// Removes the named section (case-insensitive header match) with its keys and comment lines.
    /// The replacement goes where the next header begins, or at the end when the section is last or
    /// missing. For "[a]\nx=1\n[b]\ny=2" with "[b]\ny=3", section b is last, so the result is
    /// "[a]", "x=1", a blank line, "[b]", "y=3". Lines are joined with Environment.NewLine, and the
    /// result ends with exactly one newline.
    /// </summary>
    private static string ReplaceSection(string settingsText, string sectionName, string replacementSection)
    {
        // Line endings are normalized first, so CRLF, CR and LF input are all split the same way.
        var lines = settingsText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
        var output = new List<string>();
        var sectionHeader = "[" + sectionName + "]";
        var skipping = false;
        var found = false;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                if (skipping)
                {
                    // The replacement is inserted just before the header that ends the skipped
                    // section, followed by a blank separator line.
                    output.AddRange(replacementSection.TrimEnd().Split('\n'));
                    output.Add("");
                    skipping = false;
                    found = true;
                }

                if (string.Equals(trimmed, sectionHeader, StringComparison.OrdinalIgnoreCase))
                {
                    skipping = true;
                    continue;
                }
            }

            if (!skipping) output.Add(line);
        }

        if (skipping || !found)
        {
            // Adds a blank separator only when the last kept line has text, so appending never
            // stacks blank lines.
            if (output.Count > 0 && !string.IsNullOrWhiteSpace(output[^1])) output.Add("");
            output.AddRange(replacementSection.TrimEnd().Split('\n'));
        }

        return string.Join(Environment.NewLine, output).TrimEnd() + Environment.NewLine;
    }

    /// <summary>
    /// A missing identity gives active ID 0. When no identity entries parse but the active ID is
    /// positive, one entry is made from that ID alone, with empty callsign and name. An invalid
    /// AllStar preset list makes the whole read throw.
    /// </summary>
    internal static MessagingSettings ParseMessagingSettings(string settingsText)
    {
        var sections = ParseIniSections(settingsText);
        var activeRadioId = sections.TryGetValue("identity", out var identity)
            ? ReadInt(identity, "radioId") : 0;
        var identities = ParseRadioIdentities(sections.TryGetValue("radioIdentities", out var radioIds)
            ? radioIds : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        if (identities.Count == 0 && activeRadioId > 0)
            identities.Add(new RadioIdentityEntry { RadioId = activeRadioId });
        return new MessagingSettings
        {
            ActiveRadioId = activeRadioId,
            RadioIdentities = identities,
            Server = ParseServer(sections.TryGetValue("server", out var server)
                ? server : new Dictionary<string, string>()),
            Preferences = PortablePreferences.Read(sections),
            AddressBook = ParseAddressBook(sections.TryGetValue("addressBook", out var addressBook)
                ? addressBook : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)),
            SmsTemplates = ParseSmsTemplates(sections.TryGetValue("smsTemplates", out var templates)
                ? templates : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)),
            AllStar = ParseAllStar(sections.TryGetValue("allstar", out var allStar) ? allStar : new()),
            PocOptions = ParsePocOptions(sections.TryGetValue("pocOptions", out var pocOptions)
                ? pocOptions : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase))
        };
    }

    /// <summary>
    /// An empty host means no server, returned as null. Name is copied from host, and rtpHost is
    /// not read.
    /// </summary>
    private static InstallerServer? ParseServer(Dictionary<string, string> section)
    {
        var host = ReadValue(section, "host");
        return host.Length == 0 ? null : new InstallerServer
        {
            Host = host,
            Name = host,
            ApiUrl = ReadValue(section, "apiUrl"),
            ControlPort = ReadInt(section, "controlPort"),
            RtpPort = ReadInt(section, "rtpPort")
        };
    }

    /// <summary>
    /// Preference keys have the form "section/name". Only keys the profile supports are kept, and
    /// they are grouped by section. Each touched section keeps its current values, gets the
    /// normalized new ones, and is rewritten by BuildScalarSection with every value encoded as
    /// structural. A server, when given, replaces [server] with exactly five keys. Sections without
    /// a supported preference are left as they are.
    /// </summary>
    internal static string MergePortableSettings(string settingsText, DeviceProfile profile,
        IReadOnlyDictionary<string, string> preferences, InstallerServer? server = null)
    {
        PortablePreferences.Validate(preferences);
        // The microphone override is read once from the full preference set and passed to every
        // Normalize call, so it applies across sections.
        var microphoneOverride = PortablePreferences.MicrophoneExpandedRangeEnabled(preferences);
        var sections = ParseIniSections(settingsText);
        foreach (var group in preferences.Where(pair => PortablePreferences.SupportedOn(pair.Key, profile))
                     .GroupBy(pair => pair.Key.Split('/')[0]))
        {
            var current = sections.TryGetValue(group.Key, out var section)
                ? new Dictionary<string, string>(section, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in group)
                current[pair.Key.Split('/')[1]] = PortablePreferences.Normalize(pair.Key, pair.Value, microphoneOverride, profile);
            settingsText = ReplaceSection(settingsText, group.Key, BuildScalarSection(group.Key, current));
        }
        if (server is not null)
        {
            ConfigurationFile.ValidateServer(server);
            settingsText = ReplaceSection(settingsText, "server", BuildScalarSection("server", new Dictionary<string, string>
            {
                ["host"] = server.Host,
                ["apiUrl"] = server.ApiUrl,
                ["rtpHost"] = server.Host,
                ["controlPort"] = server.ControlPort.ToString(CultureInfo.InvariantCulture),
                ["rtpPort"] = server.RtpPort.ToString(CultureInfo.InvariantCulture)
            }));
        }
        return settingsText;
    }

    /// <summary>
    /// Returns the requested ID if any entry has it, otherwise the first entry's ID, or 0 for an
    /// empty list. With IDs [101, 202], a request for 303 gives 101.
    /// </summary>
    internal static int ResolveActiveRadioId(IReadOnlyList<RadioIdentityEntry> identities, int requested)
        => identities.Any(entry => entry.RadioId == requested) ? requested : identities.FirstOrDefault()?.RadioId ?? 0;

    /// <summary>
    /// Keys follow dictionary enumeration order. Every value is encoded with structural: true.
    /// </summary>
    private static string BuildScalarSection(string name, Dictionary<string, string> values)
    {
        var section = new StringBuilder($"[{name}]\n");
        foreach (var (key, value) in values) section.AppendLine($"{key}={QtIniValueCodec.EncodeScalar(value, structural: true)}");
        return section.ToString();
    }

    private static PocSetupOptions ParsePocOptions(Dictionary<string, string> section)
        => PocSetupOptions.Parse(
            ReadValue(section, "scanInclude"),
            ReadValue(section, "scanExclude"),
            ReadValue(section, "tgInclude"),
            ReadValue(section, "tgExclude"));

    /// <summary>
    /// Reads up to the larger of the size key and the highest index present, so entries beyond a
    /// stale size are still read. Entries whose radioId is missing, non-positive or repeated are
    /// skipped, and the first occurrence of an ID wins.
    /// </summary>
    private static List<RadioIdentityEntry> ParseRadioIdentities(Dictionary<string, string> section)
    {
        var identities = new List<RadioIdentityEntry>();
        var size = Math.Max(ReadInt(section, "size"), IndexedKeys(section).DefaultIfEmpty(0).Max());
        for (var index = 1; index <= size; index++)
        {
            var radioId = ReadInt(section, $"{index}\\radioId");
            if (radioId <= 0 || identities.Any(entry => entry.RadioId == radioId)) continue;
            identities.Add(new RadioIdentityEntry
            {
                Callsign = ReadValue(section, $"{index}\\callsign").ToUpperInvariant(),
                Name = ReadValue(section, $"{index}\\name"),
                RadioId = radioId
            });
        }
        return identities;
    }

    /// <summary>
    /// Section and key names compare case-insensitively. Blank lines and lines starting with '#' or
    /// ';' are skipped, as are keys before the first header and lines with no name before '='. A
    /// repeated header merges into the same dictionary, and a later duplicate key overwrites the
    /// earlier one. Values are decoded with QtIniValueCodec; keys are only trimmed.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ParseIniSections(string settingsText)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var current = "";
        foreach (var rawLine in settingsText.Splitlines())
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(";", StringComparison.Ordinal)) continue;
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                current = line[1..^1].Trim();
                if (!sections.ContainsKey(current)) sections[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            var index = line.IndexOf('=');
            if (index <= 0 || current.Length == 0) continue;
            sections[current][line[..index].Trim()] = QtIniValueCodec.Decode(line[(index + 1)..]);
        }
        return sections;
    }

    /// <summary>
    /// Uses the same size rule as identities but keeps duplicate radio IDs. Only entries with a
    /// positive radioId are kept.
    /// </summary>
    private static List<AddressBookEntry> ParseAddressBook(Dictionary<string, string> section)
    {
        var entries = new List<AddressBookEntry>();
        var size = Math.Max(ReadInt(section, "size"), IndexedKeys(section).DefaultIfEmpty(0).Max());
        for (var index = 1; index <= size; index++)
        {
            var radioId = ReadInt(section, $"{index}\\radioId");
            var callsign = ReadValue(section, $"{index}\\callsign").ToUpperInvariant();
            var name = ReadValue(section, $"{index}\\name");
            if (radioId > 0) entries.Add(new AddressBookEntry { Callsign = callsign, Name = name, RadioId = radioId });
        }
        return entries;
    }

    /// <summary>
    /// Entries whose text is missing or whitespace are dropped, so the numbering in the file need
    /// not be continuous.
    /// </summary>
    private static List<SmsTemplateEntry> ParseSmsTemplates(Dictionary<string, string> section)
    {
        var templates = new List<SmsTemplateEntry>();
        var size = Math.Max(ReadInt(section, "size"), IndexedKeys(section).DefaultIfEmpty(0).Max());
        for (var index = 1; index <= size; index++)
        {
            var text = ReadValue(section, $"{index}\\text");
            if (!string.IsNullOrWhiteSpace(text)) templates.Add(new SmsTemplateEntry { Text = text });
        }
        return templates;
    }

    /// <summary>
    /// Yields the numeric prefix of keys such as "12\text", which gives 12. Keys with no backslash,
    /// a backslash first, or a non-numeric prefix such as "size" are skipped.
    /// </summary>
    private static IEnumerable<int> IndexedKeys(Dictionary<string, string> section)
    {
        foreach (var key in section.Keys)
        {
            var split = key.IndexOf('\\');
            if (split <= 0) continue;
            if (int.TryParse(key[..split], out var index)) yield return index;
        }
    }

    /// <summary>
    /// Missing or unparsable values read as 0, which the callers treat as "absent".
    /// </summary>
    private static int ReadInt(Dictionary<string, string> section, string key)
        => int.TryParse(ReadValue(section, key), out var result) ? result : 0;

    /// <summary>
    /// Missing keys read as an empty string. Present values are trimmed, which is why ReadPassword
    /// bypasses this helper.
    /// </summary>
    private static string ReadValue(Dictionary<string, string> section, string key)
        => section.TryGetValue(key, out var value) ? value.Trim() : "";

    /// <summary>
    /// Without a BOM, the settings file starts directly with its first section header, and the hash
    /// covers only the text's own bytes.
    /// </summary>
    private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);

    /// <summary>
    /// Only the temporary APK goes through this helper; a failed deletion is logged, not thrown, so
    /// it cannot hide the provisioning outcome.
    /// </summary>
    private static void TryDelete(string path, Action<string> log)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception error)
        {
            log("Warning: could not remove temporary APK: " + error.Message);
        }
    }

    /// <summary>
    /// Returns null when the profile has no startup control. If "pm path" shows no "package:" line,
    /// the app is not installed and the profile default is returned. Otherwise it returns whether
    /// the resolved Home activity is the app's PocActivity.
    /// </summary>
    public async Task<bool?> ReadAutoStartAsync(DeviceProfile profile, string serial, CancellationToken token)
    {
        if (!profile.AllowAutoStart) return null;
        var package = await _adb.ShellAsync(serial, "pm path " + profile.PackageName, token);
        // A nonzero exit with no output is read as "not installed" below. A nonzero exit that does
        // print output throws.
        if (package.ExitCode != 0 && !string.IsNullOrWhiteSpace(package.CombinedOutput)) RequireStartupCommand(package, "Could not check whether VALLEVIO POC is installed");
        if (!package.Output.TrimStart().StartsWith("package:", StringComparison.Ordinal)) return profile.AutoStartDefault;
        var home = await _adb.ShellAsync(serial,
            "cmd package resolve-activity --brief --user 0 -a android.intent.action.MAIN -c android.intent.category.HOME", token);
        RequireStartupCommand(home, "Could not read the radio's default Home app");
        return HomeMatches(home.Output, profile.PackageName + "/.PocActivity");
    }

    /// <summary>
    /// Requires a HomeActivity even when enabling, since it is the target for a later restore.
    /// Steps: check the provider's startupControl capability, set the Home activity, verify it
    /// through resolve-activity, and only then tell the app through setAutoStart. If that last call
    /// fails, Android's Home setting has already changed.
    /// </summary>
    public async Task ConfigureAutoStartAsync(DeviceProfile profile, string serial, bool enabled, Action<string> log, CancellationToken token)
    {
        if (!profile.AllowAutoStart) return;
        if (string.IsNullOrWhiteSpace(profile.HomeActivity)) throw new InvalidOperationException("The radio profile has no Android Home app to restore.");
        var uri = "content://" + profile.PackageName + ".provision";
        var capabilities = await _adb.ShellAsync(serial, "content call --uri " + uri + " --method getCapabilities", token);
        RequireProviderOk(capabilities);
        if (!capabilities.Output.Contains("startupControl=component-v1", StringComparison.Ordinal))
            throw new InvalidOperationException("Install/update VALLEVIO POC firmware before changing power-on startup.");
        var home = enabled ? profile.PackageName + "/.PocActivity" : profile.HomeActivity;
        log(enabled ? "Enabling VALLEVIO POC startup at power-on..." : "Restoring the Android Home screen and disabling POC startup...");
        RequireStartupCommand(await _adb.ShellAsync(serial, "cmd package set-home-activity --user 0 " + home, token), "Could not set the radio's default Home app");
        var resolved = await _adb.ShellAsync(serial, "cmd package resolve-activity --brief --user 0 -a android.intent.action.MAIN -c android.intent.category.HOME", token);
        RequireStartupCommand(resolved, "Could not verify the radio's default Home app");
        if (!HomeMatches(resolved.Output, home)) throw new InvalidOperationException("Android did not select the requested Home app. Startup was not verified.");
        RequireProviderOk(await _adb.ShellAsync(serial, "content call --uri " + uri + " --method setAutoStart --arg " + (enabled ? "true" : "false"), token));
        log("Power-on startup " + (enabled ? "enabled" : "disabled") + "; default Home verified.");
    }

    /// <summary>
    /// True when any single output line equals the expected component after trimming and short-form
    /// expansion on both sides.
    /// </summary>
    internal static bool HomeMatches(string output, string expected)
        => output.Split('\n').Any(line => ComponentKey(line) == ComponentKey(expected));

    /// <summary>
    /// Uses CommandSucceeded, so failure text in the output throws even when the exit code is 0.
    /// </summary>
    private static void RequireStartupCommand(ProcessResult result, string message)
    {
        if (!CommandSucceeded(result)) throw new InvalidOperationException(message + ": " + result.CombinedOutput.Trim());
    }

    /// <summary>
    /// Trims the input and expands a class that begins with '.' into its full form, so "com.x/.Poc"
    /// becomes "com.x/com.x.Poc". Any other input is returned trimmed and unchanged.
    /// </summary>
    internal static string ComponentKey(string component)
    {
        var parts = component.Trim().Split('/', 2);
        return parts.Length != 2 || !parts[1].StartsWith('.') ? component.Trim() : $"{parts[0]}/{parts[0]}{parts[1]}";
    }
}
