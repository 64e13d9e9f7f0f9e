/*
 * Wraps the adb command-line tool. Every public method builds an argument string and sends it
 * through one ProcessRunner, using the adb path given to the constructor. DevicesAsync lists
 * attached devices and makes a second shell call for each ready one to read its SDK level. The
 * other methods target a single device by passing its serial with -s. Paths, shell commands and
 * URIs go through Quote before they join the argument string.
 */
using System.Text.RegularExpressions;

namespace TelnoNix;

internal sealed record AdbDevice(string Serial, string State, string Model, int SdkLevel)
{
    /// <summary>
    /// Only the "device" state counts as ready; other states adb reports, such as unauthorized or
    /// offline, do not.
    /// </summary>
    public bool IsReady => State == "device";
}

internal sealed class AdbClient(string adbPath = "adb")
{
    private readonly ProcessRunner _runner = new();

    public async Task<IReadOnlyList<AdbDevice>> DevicesAsync(CancellationToken token)
    {
        ProcessResult list = await RunAsync("devices -l", token);
        if (list.ExitCode != 0) throw new InvalidOperationException("adb could not list the radios: " + list.CombinedOutput.Trim());
        List<AdbDevice> devices = [];
        // Skip(1) drops adb's header line; each remaining line holds a serial, a state and
        // key:value fields.
        foreach (string line in list.Output.Splitlines().Skip(1))
        {
            string[] fields = line.Split(' ', '\t').Where(field => field.Length > 0).ToArray();
            // Lines with fewer than two fields, such as a blank trailing line, are skipped.
            if (fields.Length < 2) continue;
            string model = fields.FirstOrDefault(field => field.StartsWith("model:", StringComparison.Ordinal))?["model:".Length..] ?? "";
            int sdk = 0;
            // Only ready devices are asked for their SDK level. For other devices, or when the
            // getprop output does not parse as an integer, sdk stays 0.
            if (fields[1] == "device")
                int.TryParse((await ShellAsync(fields[0], "getprop ro.build.version.sdk", token)).Output.Trim(), out sdk);
            devices.Add(new AdbDevice(fields[0], fields[1], model, sdk));
        }
        return devices;
    }

    public Task<ProcessResult> ShellAsync(string serial, string command, CancellationToken token)
        => RunAsync($"-s {serial} shell {Quote(command)}", token);

    public Task<ProcessResult> WriteContentAsync(string serial, string uri, string text, CancellationToken token)
        => RunAsync($"-s {serial} shell {Quote("content write --uri " + uri)}", token, text);

    public async Task RootAsync(string serial, Action<string> log, CancellationToken token)
    {
        ProcessResult root = await RunAsync($"-s {serial} root", token);
        // A zero exit code is not enough: output containing "cannot" also counts as no root.
        // Either way the failure is only logged, and the method still waits for the device
        // afterwards.
        if (root.ExitCode != 0 || root.CombinedOutput.Contains("cannot", StringComparison.OrdinalIgnoreCase))
            log("Root is not available on " + serial + "; continuing without it. " + root.CombinedOutput.Trim());
        await RunAsync($"-s {serial} wait-for-device", token);
    }

    public async Task UnrootAsync(string serial, CancellationToken token)
    {
        await RunAsync($"-s {serial} unroot", token);
        await RunAsync($"-s {serial} wait-for-device", token);
    }

    public Task<ProcessResult> InstallAsync(string serial, string apk, CancellationToken token)
        => RunAsync($"-s {serial} install -r {Quote(apk)}", token);

    public Task<ProcessResult> PushAsync(string serial, string local, string remote, CancellationToken token)
        => RunAsync($"-s {serial} push {Quote(local)} {Quote(remote)}", token);

    public async Task<int?> PackageUidAsync(string serial, string package, CancellationToken token)
    {
        ProcessResult result = await ShellAsync(serial, "pm list packages -U " + package, token);
        // The escaped package name plus the following \s+uid: keep a query for com.a from matching
        // a line for com.ab. The method returns null when no line matches.
        Match match = Regex.Match(result.Output, @"(?m)^package:" + Regex.Escape(package) + @"\s+uid:(\d+)\s*$");
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    private Task<ProcessResult> RunAsync(string arguments, CancellationToken token, string? input = null)
        => _runner.RunAsync(adbPath, arguments, token, input);

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes any inner quotes, so a"b becomes
    /// "a\"b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", @"\""") + "\"";
}
