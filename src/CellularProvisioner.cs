/*
 * Provisions mobile data on a supported L71 radio over adb. It reads SIM subscriptions and APN
 * rows through Android content providers, then selects or creates one fixed APN for SIMs that
 * match IsXcyctel. It also switches global and per-subscription settings on. ConfigureAsync drives
 * the sequence: inspect, raise the adb shell to root when it reports uid 2000, re-inspect and
 * compare SIMs, write, then inspect again and read every value back before logging success. Every
 * shell call passes through Require, which turns a nonzero exit or an error-looking output line
 * into InvalidOperationException. The finally block lowers the shell again only when this run
 * raised it.
 */
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace TelnoNix;

internal sealed record SimSubscription(int Id, int Slot, string Mcc, string Mnc,
    string IssuerPrefix, int? Roaming, int? Volte)
{
    /// <summary>
    /// Pads a one-digit MNC to two digits, so Mcc "454" with Mnc "0" gives "45400"; an MNC of two
    /// or more digits is left unchanged.
    /// </summary>
    internal string HomeNetwork => Mcc + Mnc.PadLeft(2, '0');
    /// <summary>
    /// Both the issuer prefix and the home network must match; a SIM matching only one of them
    /// keeps its carrier APN.
    /// </summary>
    internal bool IsXcyctel => IssuerPrefix == "89103000" && HomeNetwork == "45400";
}
internal sealed class CellularProvisioner
{
    AdbClient adb;
    const string SimUri = "content://telephony/siminfo";
    const string ApnUri = "content://telephony/carriers";
    /// <summary>
    /// Colon-separated for content query. issuer_prefix is computed by SQL substr, so only the
    /// first eight icc_id characters are read back.
    /// </summary>
    const string SimProjection =
        "_id:sim_id:mcc:mnc:substr(icc_id,1,8) AS issuer_prefix:" +
        "data_roaming:volte_vt_enabled";
    /// <summary>
    /// Credentials are fetched only as lengths, so IsWorkingXcyctelApn can require them empty
    /// without their values appearing in shell output.
    /// </summary>
    const string ApnProjection =
        "_id:name:apn:numeric:protocol:roaming_protocol:authtype:carrier_enabled:" +
        "type:proxy:port:mmsc:mmsproxy:mmsport:mvno_type:mvno_match_data:bearer:" +
        "bearer_bitmask:length(user) AS user_length:length(password) AS password_length";
    /// <summary>
    /// Written verbatim on insert and compared as a set when checking a row, so a stored row with
    /// the same types in another order still passes, but one missing or extra type fails.
    /// </summary>
    internal const string XcyctelTypes =
        "default,mms,supl,hipri,fota,cbs,wap,xcap,rcs,bip,vsim";

    public CellularProvisioner(AdbClient adb) => this.adb = adb;
    /// <summary>
    /// Both model and package id must match; InspectAsync rejects any other profile before sending
    /// an adb command.
    /// </summary>
    internal static bool IsL71Profile(DeviceProfile profile) =>
        profile.Model == "L71" && profile.ApkPackageId == "vallevio-poc-l71-armv7";

    internal async Task<CellularInfo> InspectAsync(
        DeviceProfile profile, AdbDevice device, CancellationToken cancel)
    {
        // Runs on each of ConfigureAsync's three inspections, so a device that disconnects or
        // stops matching the profile mid-setup also fails here.
        if (!IsL71Profile(profile) || !device.IsReady || !profile.Matches(device))
        {
            throw new InvalidOperationException(
                "Automatic SIM/APN setup requires a connected, supported L71.");
        }
        var sims = await adb.ShellAsync(device.Serial,
            $"content query --uri {SimUri} --projection '" +
            SimProjection + "' --where 'sim_id>=0'", cancel);
        Require(sims, "Android could not read the active SIM. Check USB debugging and retry.");
        // The property is split on commas below, so a value such as "READY,ABSENT" yields two
        // entries.
        var state = await adb.ShellAsync(device.Serial, "getprop gsm.sim.state", cancel);
        Require(state, "Android could not read the SIM state. Reconnect the radio and retry.");
        return new CellularInfo(
            ParseSubscriptions(sims.Output),
            [.. state.Output.Trim().Split(',')]);
    }
    internal async Task ConfigureAsync(
        DeviceProfile profile, AdbDevice device, Action<string> log, CancellationToken cancel)
    {
        // Nothing is written until the SIMs are confirmed ready and unchanged. Each write is later
        // read back, so a firmware that silently ignores a write ends in an exception rather than
        // a success log.
        var before = await InspectAsync(profile, device, cancel);
        // No subscriptions or nothing ready is not an error: the caller gets a log line and the
        // device is left untouched.
        if (before.Subscriptions.Count == 0 || before.Ready.Count == 0)
        {
            log(before.Summary + " Mobile setup skipped; Wi-Fi remains available.");
            return;
        }
        // Partial readiness, such as two subscriptions with one ready, aborts before any root
        // change is attempted.
        if (before.Ready.Count != before.Subscriptions.Count)
        {
            throw new InvalidOperationException(
                "A SIM is locked or still loading. Unlock it and retry mobile setup.");
        }
        log("Checking the SIM and configuring L71 mobile data...");
        // Captured before rooting. true means the shell started as uid 2000 and must be lowered
        // again in finally; a shell already at 0 is left as found.
        var restoreShell = await NeedsShellRestoreAsync(device.Serial, cancel);
        try
        {
            if (restoreShell)
                await adb.RootAsync(device.Serial, _ => { }, cancel);
            // Checked again because RootAsync can return without elevating. A shell still at 2000
            // means setup cannot proceed, and finally still attempts the restore.
            if (await NeedsShellRestoreAsync(device.Serial, cancel))
            {
                throw new InvalidOperationException(
                    "This L71 firmware does not allow USB mobile setup. Configure its " +
                    "APN in Android mobile-network settings.");
            }
            // Re-inspected under the new shell identity and compared with the first read, so all
            // writes target the SIMs that passed the readiness checks.
            var current = await InspectAsync(profile, device, cancel);
            EnsureSameSims(before, current);
            foreach (var sim in current.Ready)
            {
                if (sim.IsXcyctel)
                    await ConfigureXcyctelAsync(device.Serial, sim, log, cancel);
                else
                    log($"SIM slot {sim.Slot + 1}: carrier APN retained; no matching VALLEVIO SIM profile.");
            }
            // Global keys first; EnableSettingAsync writes only when the current value is not
            // exactly "1".
            await EnableSettingAsync(device.Serial, "mobile_data", cancel);
            if (profile.EnableDataRoaming)
                await EnableSettingAsync(device.Serial, "data_roaming", cancel);
            if (profile.EnableVolte)
                await EnableSettingAsync(device.Serial, "volte_vt_enabled", cancel);
            foreach (var sim in current.Ready)
            {
                // Per-subscription keys append the siminfo _id, so subscription 3 uses
                // mobile_data3 and data_roaming3.
                await EnableSettingAsync(device.Serial, $"mobile_data{sim.Id}", cancel);
                if (profile.EnableDataRoaming)
                    await EnableSettingAsync(device.Serial, $"data_roaming{sim.Id}", cancel);
                // These siminfo columns are per subscription, independent of the
                // global Settings keys above.
                List<string> binds = [];
                // Only columns not already 1 are bound. A null column, from an unparsable value,
                // counts as not 1 and is written. A SIM with both preferences already set gets no
                // update command.
                if (profile.EnableDataRoaming && sim.Roaming != 1)
                    binds.Add("--bind data_roaming:i:1");
                if (profile.EnableVolte && sim.Volte != 1)
                    binds.Add("--bind volte_vt_enabled:i:1");
                if (binds.Count > 0)
                {
                    Require(await adb.ShellAsync(
                        device.Serial,
                        $"content update --uri {SimUri} {string.Join(" ", binds)} --where _id={sim.Id}",
                        cancel),
                        "Android rejected the SIM's roaming/VoLTE preferences.");
                }
                // The carrier still decides registration; this only asks the
                // modem to re-evaluate the already-configured IMS profile.
                if (profile.EnableVolte)
                {
                    // Result is not passed to Require, so a failure here does not abort setup;
                    // VoLTE is judged only by the later siminfo read. The slot is the zero-based
                    // sim_id, while log messages add one.
                    await adb.ShellAsync(device.Serial,
                        $"cmd phone ims enable -s {sim.Slot}", cancel);
                }
            }
            Require(await adb.ShellAsync(device.Serial, "svc data enable", cancel),
                "Android could not enable mobile data.");
            // Third inspection, so the roaming and VoLTE checks below see the siminfo values
            // stored after the updates.
            var after = await InspectAsync(profile, device, cancel);
            // Verify the SIM, not just Android's globally persisted switches.
            EnsureSameSims(current, after);
            // A roaming mismatch is fatal, while a VoLTE mismatch further down only changes the
            // log message.
            if (profile.EnableDataRoaming &&
                after.Ready.Any(s => s.Roaming != 1))
                throw new InvalidOperationException(
                    "The SIM still reports data roaming off. Enable roaming in " +
                    "Android mobile-network settings and retry.");
            // Reads the global keys back rather than trusting the earlier settings put.
            foreach (var key in new[] { "mobile_data" }
                .Concat(profile.EnableDataRoaming ? ["data_roaming"] : []))
            {
                if (!await SettingEnabledAsync(device.Serial, key, cancel))
                    throw new InvalidOperationException(
                        "Android did not confirm mobile data/roaming. Check mobile-network settings and retry.");
            }
            foreach (var sim in after.Ready)
            {
                var keys = new[] { $"mobile_data{sim.Id}" }
                    .Concat(profile.EnableDataRoaming ? [$"data_roaming{sim.Id}"] : []);
                foreach (var key in keys)
                {
                    if (!await SettingEnabledAsync(
                        device.Serial, key, cancel))
                    {
                        throw new InvalidOperationException(
                            "Android did not confirm the active SIM's mobile-data/roaming preferences.");
                    }
                }
            }
            log(profile.EnableDataRoaming
                ? "Mobile data and global/per-SIM data roaming verified on."
                : "Mobile data verified on.");
            if (profile.EnableVolte)
                log(after.Ready.All(s => s.Volte == 1)
                    ? "VoLTE preference verified on; carrier IMS registration is separate."
                    : "VoLTE preference could not be verified on this firmware.");
        }
        finally
        {
            if (restoreShell)
                await RestoreShellAsync(device.Serial);
        }
    }
    /// <summary>
    /// Returns true for uid 2000 and false for uid 0. Any other output throws rather than guessing,
    /// which also stops ConfigureAsync before rooting.
    /// </summary>
    internal async Task<bool> NeedsShellRestoreAsync(
        string serial, CancellationToken cancel)
    {
        var result = await adb.ShellAsync(serial, "id -u", cancel);
        Require(result, "Could not check the radio's USB permissions.");
        return result.Output.Trim() switch
        {
            "0" => false,
            "2000" => true,
            _ => throw new InvalidOperationException(
                "Android did not return a recognised USB shell identity."),
        };
    }
    /// <summary>
    /// Uses its own 15-second token, not the caller's, so it still runs after the main operation
    /// was cancelled. When called from ConfigureAsync's finally, an exception thrown here replaces
    /// whatever the try block threw.
    /// </summary>
    internal async Task RestoreShellAsync(string serial)
    {
        // Give release its own bounded recovery window even after a prior
        // main-operation timeout; then reject adbd's optimistic say-only reply.
        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            await adb.UnrootAsync(serial, cleanup.Token);
            // false means the shell still reports uid 0. The bare exception is caught below and
            // rethrown with the reconnect message, like cancellation, IO and process-start
            // failures; other exception types propagate unchanged.
            if (!await NeedsShellRestoreAsync(serial, cleanup.Token))
                throw new InvalidOperationException();
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            OperationCanceledException or IOException or Win32Exception)
        {
            throw new InvalidOperationException(
                "USB shell permissions could not be restored. Reconnect the radio " +
                "before continuing.");
        }
    }
    async Task ConfigureXcyctelAsync(
        string serial, SimSubscription sim, Action<string> log, CancellationToken cancel)
    {
        // The preferred-APN row is addressed per subscription _id, so each SIM gets its own
        // selection.
        var preferred = $"{ApnUri}/preferapn/subId/{sim.Id}";
        var existing = await QueryApnsAsync(serial, preferred, null, cancel);
        // Exactly one preferred row that passes every field check ends the method with no writes.
        if (existing.Count == 1 && IsWorkingXcyctelApn(existing[0]))
        {
            log($"SIM slot {sim.Slot + 1}: XCYCTEL qq / globaldata (IPv4) verified; working APN retained.");
            return;
        }
        // Reuse one already-known-good XCYCTEL APN row rather than adding a
        // duplicate on every retry.
        var working = (await QueryApnsAsync(
            serial, ApnUri, "numeric='45400' AND apn='globaldata'", cancel))
            .FirstOrDefault(IsWorkingXcyctelApn);
        if (working is null)
        {
            // Concrete APN, never wildcard.
            var values =
                "--bind name:s:qq --bind apn:s:globaldata --bind numeric:s:45400 " +
                "--bind mcc:s:454 --bind mnc:s:00 " +
                $"--bind sub_id:i:{sim.Id} --bind type:s:{XcyctelTypes} --bind protocol:s:IP " +
                "--bind roaming_protocol:s:IP " +
                "--bind authtype:i:-1 --bind carrier_enabled:i:1 " +
                "--bind bearer:i:0 --bind bearer_bitmask:l:0 " +
                "--bind user:s: --bind password:s: --bind proxy:s: --bind port:s: " +
                "--bind mmsc:s: --bind mmsproxy:s: --bind mmsport:s: " +
                "--bind mvno_type:s: --bind mvno_match_data:s:";
            Require(await adb.ShellAsync(
                serial, $"content insert --uri {ApnUri} " + values, cancel),
                "Android could not create the XCYCTEL APN.");
            // Re-queried because the insert's output is not parsed for the new _id. If the
            // provider stored any field differently, the row fails IsWorkingXcyctelApn and the
            // method throws below.
            working = (await QueryApnsAsync(
                serial, ApnUri, "numeric='45400' AND apn='globaldata'", cancel))
                .FirstOrDefault(IsWorkingXcyctelApn);
        }
        // A row passing the checks but lacking a parsable non-negative _id is treated as not
        // saved.
        if (working is null ||
            !long.TryParse(working.GetValueOrDefault("_id"), out var apnId) ||
            apnId < 0)
        {
            throw new InvalidOperationException(
                "Android did not save the XCYCTEL APN. Check the SIM and retry.");
        }
        // The APN_ID value must be a long; a string bind inserts zero rows.
        Require(await adb.ShellAsync(
            serial, $"content update --uri {preferred} --bind apn_id:l:{apnId}", cancel),
            "Android could not select the XCYCTEL APN.");
        // Confirms that the preferred row now is the chosen _id, and still passes every field
        // check, before logging success.
        var active = await QueryApnsAsync(serial, preferred, null, cancel);
        if (active.Count != 1 ||
            active[0].GetValueOrDefault("_id") != apnId.ToString() ||
            !IsWorkingXcyctelApn(active[0]))
        {
            throw new InvalidOperationException(
                "Android did not confirm the selected XCYCTEL APN. Check mobile-network settings and retry.");
        }
        log($"SIM slot {sim.Slot + 1}: XCYCTEL qq / globaldata (IPv4) selected and verified.");
    }
    async Task<IReadOnlyList<Dictionary<string, string>>> QueryApnsAsync(
        string serial, string uri, string? where, CancellationToken cancel)
    {
        // The where clause is wrapped in double quotes so its single-quoted literals survive the
        // device shell; a null where queries every row of the URI.
        var result = await adb.ShellAsync(serial,
            $"content query --uri {uri} --projection '{ApnProjection}'" +
            (where is null ? "" : $" --where \"{where}\""), cancel);
        Require(result, "Android could not read its APN settings.");
        return ParseRows(result.Output);
    }
    async Task EnableSettingAsync(
        string serial, string name, CancellationToken cancel)
    {
        // Skips the write when the key already reads "1", so repeated runs leave settings
        // untouched.
        if (!await SettingEnabledAsync(serial, name, cancel))
        {
            Require(
                await adb.ShellAsync(serial, "settings put global " + name + " 1", cancel),
                "Android rejected the mobile-network preferences.");
        }
    }
    async Task<bool> SettingEnabledAsync(
        string serial, string name, CancellationToken cancel)
    {
        // Only an exact "1" counts as enabled; "0", an unset key or any other text is false.
        var result = await adb.ShellAsync(
            serial, "settings get global " + name, cancel);
        Require(result, "Android could not read its mobile-network preferences.");
        return result.Output.Trim() == "1";
    }
    static void EnsureSameSims(CellularInfo before, CellularInfo after)
    {
        // Compares ready counts and the ordered identity tuples. Roaming and VoLTE are excluded,
        // so values changed by setup itself are not mistaken for a SIM swap. ParseSubscriptions
        // sorts both lists, so order is stable.
        if (before.Ready.Count != after.Ready.Count ||
            !before.Subscriptions.Select(s => (s.Id, s.Slot, s.HomeNetwork, s.IssuerPrefix))
                .SequenceEqual(after.Subscriptions.Select(s => (s.Id, s.Slot, s.HomeNetwork, s.IssuerPrefix))))
        {
            throw new InvalidOperationException(
                "The SIM changed during setup. Detect the radio again and retry.");
        }
    }
    internal static IReadOnlyList<SimSubscription> ParseSubscriptions(string output) =>
        [.. ParseRows(output)
            .Where(row => int.TryParse(row.GetValueOrDefault("_id"), out var id) && id >= 0 &&
                int.TryParse(row.GetValueOrDefault("sim_id"), out var slot) && slot >= 0)
            .Select(row => new SimSubscription(
                int.Parse(row["_id"]), int.Parse(row["sim_id"]),
                row.GetValueOrDefault("mcc", ""), row.GetValueOrDefault("mnc", ""),
                row.GetValueOrDefault("issuer_prefix", ""),
                int.TryParse(row.GetValueOrDefault("data_roaming"), out var roam) ? roam : null,
                int.TryParse(row.GetValueOrDefault("volte_vt_enabled"), out var ims) ? ims : null))
            .OrderBy(sim => sim.Slot).ThenBy(sim => sim.Id)];
    internal static IReadOnlyList<Dictionary<string, string>> ParseRows(string output) =>
        [.. output.Split('\n').Where(l => Regex.IsMatch(l, @"^Row:\s*\d+\s+"))
            .Select(line => Regex.Replace(line.Trim(), @"^Row:\s*\d+\s+", ""))
            .Select(line => Regex.Matches(line, @"(?:^|,\s+)([a-z_][a-z_0-9]*)=(.*?)(?=,\s+[a-z_][a-z_0-9]*=|$)")
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value))];
    // The canonical proprietary APN has an APN type but no credentials.
    // The exact type bundle and all non-identity fields are mandatory;
    // reject a partially overwritten row on a later run.
    internal static bool IsWorkingXcyctelApn(Dictionary<string, string> row) =>
        row.GetValueOrDefault("apn") == "globaldata" &&
        row.GetValueOrDefault("numeric") == "45400" &&
        row.GetValueOrDefault("protocol") == "IP" &&
        row.GetValueOrDefault("roaming_protocol") == "IP" &&
        row.GetValueOrDefault("authtype") == "-1" &&
        row.GetValueOrDefault("carrier_enabled") == "1" &&
        row.GetValueOrDefault("bearer") == "0" &&
        row.GetValueOrDefault("bearer_bitmask") == "0" &&
        row.GetValueOrDefault("user_length") is "0" or "NULL" &&
        row.GetValueOrDefault("password_length") is "0" or "NULL" &&
        new[] {
            "proxy", "port", "mmsc", "mmsproxy", "mmsport",
            "mvno_type", "mvno_match_data" }
            .All(field => row.TryGetValue(field, out var value) &&
                value is "" or "NULL") &&
        new HashSet<string>(
            row.GetValueOrDefault("type", "").Split(',').Select(t => t.Trim())).
                SetEquals(XcyctelTypes.Split(','));
    static void Require(ProcessResult result, string message)
    {
        // Lines starting with "Row:" are exempt, so a data value containing "error" does not trip
        // the check. Any other line matching exception, error or permission denial, in any case,
        // fails even with exit code 0.
        if (result.ExitCode != 0 ||
            result.CombinedOutput.Split('\n').Any(line =>
                !line.StartsWith("Row:", StringComparison.Ordinal) &&
                Regex.IsMatch(line, "(?i)exception|error|permission denial")))
            throw new InvalidOperationException(message);
    }
}
