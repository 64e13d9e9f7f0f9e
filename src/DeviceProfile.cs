/*
 * Describes one supported radio model and the install options that apply to it, and matches that
 * model against a device adb reports.
 */
namespace TelnoNix;

internal sealed class DeviceProfile
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Model { get; init; } = "";
    public string ApkPackageId { get; init; } = "";
    public string PackageName { get; init; } = "";
    public int MinimumSdk { get; init; }
    public List<string> AdbHardwareIds { get; init; } = [];
    public string? DriverDirectory { get; init; }
    public bool EnableVolte { get; init; }
    public bool EnableDataRoaming { get; init; }
    public bool AllowAutoStart { get; init; }
    public bool AutoStartDefault { get; init; }
    public string? HomeActivity { get; init; }
    public string? StockPttPackage { get; init; }
    public List<string> AdditionalDisabledPackages { get; init; } = [];
    public bool ActivateDeviceAdmin { get; init; }
    public string? KeyAccessibilityService { get; init; }

    /// <summary>
    /// Compares models ignoring case. A profile with an empty Model would match any device whose
    /// adb line had no model: field, because DevicesAsync gives those devices an empty model.
    /// </summary>
    public bool Matches(AdbDevice device) => string.Equals(device.Model, Model, StringComparison.OrdinalIgnoreCase);
}
