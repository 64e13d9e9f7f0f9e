/*
 * Finds driver INF files in a per-profile folder under drivers, installs them through one elevated
 * pnputil call, and lists connected USB devices via PowerShell for matching against a profile's
 * hardware IDs.
 */
using System.Diagnostics;
using System.Text;

namespace TelnoNix;

internal sealed class DriverService
{
    private readonly string _driversRoot;
    private readonly ProcessRunner _runner = new();

    public DriverService(string baseDirectory)
    {
        _driversRoot = Path.Combine(baseDirectory, "drivers");
    }

    public bool HasBundledDriver(DeviceProfile profile)
    {
        string directory = DriverDirectory(profile);
        return Directory.Exists(directory) && Directory.EnumerateFiles(directory, "*.inf", SearchOption.AllDirectories).Any();
    }

    public IReadOnlyList<string> BundledDriverInfs(DeviceProfile profile)
    {
        string directory = DriverDirectory(profile);
        if (!Directory.Exists(directory)) return new List<string>();
        // Sorted by path so the /add-driver order is the same on every run.
        return Directory.EnumerateFiles(directory, "*.inf", SearchOption.AllDirectories)
            .OrderBy(static path => path)
            .ToList();
    }

    public async Task<int?> InstallBundledDriverAsync(DeviceProfile profile, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> inf = BundledDriverInfs(profile);
        if (inf.Count == 0)
            throw new FileNotFoundException("No bundled " + profile.DisplayName + " driver INF was found.");

        // Two INFs give /add-driver "a.inf" /add-driver "b.inf" /install, so one elevation covers
        // all of them.
        StringBuilder args = new();
        foreach (string path in inf)
        {
            args.Append("/add-driver ");
            args.Append(Quote(path));
            args.Append(' ');
        }
        args.Append("/install");

        // Shell execution lets the runas verb request elevation; output cannot be redirected that
        // way, so only the exit code comes back.
        ProcessStartInfo startInfo = new()
        {
            FileName = "pnputil.exe",
            Arguments = args.ToString(),
            UseShellExecute = true,
            Verb = "runas",
        };

        using Process? process = Process.Start(startInfo);
        // Null means no process object was returned, distinct from a nonzero exit code.
        if (process is null) return null;
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    public async Task<IReadOnlyList<string>> ConnectedUsbDevicesAsync(CancellationToken cancellationToken)
    {
        // Each output line reads Name :: PNPDeviceID for a device whose ID starts with USB\VID_,
        // sorted by name.
        ProcessResult result = await _runner.RunAsync(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command " + Quote("Get-CimInstance Win32_PnPEntity |\n  Where-Object { $_.PNPDeviceID -like 'USB\\VID_*' } |\n  Sort-Object Name |\n  ForEach-Object { '{0} :: {1}' -f $_.Name, $_.PNPDeviceID }"),
            cancellationToken);
        if (result.ExitCode != 0)
        {
            // Failure comes back inside the returned FailureList rather than as an exception.
            return new FailureList<string>("Unable to enumerate USB devices: " + result.CombinedOutput.Trim());
        }

        // Line endings are normalized before splitting; blank lines are dropped and entries
        // trimmed.
        return result.Output.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    public void OpenDeviceManager()
    {
        Process.Start(new ProcessStartInfo { FileName = "devmgmt.msc", UseShellExecute = true });
    }

    public static bool LooksLikeProfileUsb(IEnumerable<string> usbDevices, DeviceProfile profile)
    {
        // Case-insensitive substring match against each full device line; false when the profile
        // lists no IDs.
        return profile.AdbHardwareIds.Count > 0 && usbDevices.Any(device => profile.AdbHardwareIds.Any(id =>
            device.Contains(id, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Prefers the first ID starting with USB\, then the first ID of any kind, else unknown.
    /// </summary>
    public static string PrimaryHardwareId(DeviceProfile profile)
        => profile.AdbHardwareIds.FirstOrDefault(static id => id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase))
           ?? profile.AdbHardwareIds.FirstOrDefault()
           ?? "unknown";

    private string DriverDirectory(DeviceProfile profile)
    {
        string folder = string.IsNullOrWhiteSpace(profile.DriverDirectory) ? profile.Id : profile.DriverDirectory;
        return Path.Combine(_driversRoot, folder);
    }

    /// <summary>
    /// Embedded quotes are escaped with a backslash before wrapping.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", @"\""") + "\"";
}
