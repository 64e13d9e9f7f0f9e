/*
 * Checks, reads and normalizes radio preferences against a fixed table of known keys. Choices
 * lists keys with an allowed set of strings, Maximums lists integer keys with an upper bound, and
 * Radios limits some keys to particular profile IDs. Read pulls the known keys out of parsed INI
 * sections, and Validate rejects unknown keys and bad values. Normalize then rewrites an already
 * valid value into canonical form.
 */
using System.Globalization;

namespace TelnoNix;

// The radio preferences a configuration file carries, as "section/key" entries.
internal static class PortablePreferences
{
    private const string MicrophoneExpandedRange = "audio/microphoneExpandedRange";
    private const string MicrophoneGain = "audio/microphoneGain";
    private static readonly string[] Booleans = ["true", "false"];

    private static readonly Dictionary<string, string[]> Choices = new(StringComparer.Ordinal)
    {
        ["location/gpsEnabled"] = Booleans,
        ["screen/sleepEnabled"] = Booleans,
        ["audio/talkPermitToneEnabled"] = Booleans,
        [MicrophoneExpandedRange] = Booleans,
        ["audio/p50NoiseReductionEnabled"] = Booleans,
        ["audio/f400NoiseReductionEnabled"] = Booleans,
        ["display/mode"] = ["auto", "day", "night"],
        ["display/rotation"] = ["0", "90", "180", "270"],
        ["function/action"] = ["callChannel", "dayNight"],
    };

    /// <summary>
    /// Integer preferences and their upper bounds; the lower bound is 0 in every case.
    /// </summary>
    private static readonly Dictionary<string, int> Maximums = new(StringComparer.Ordinal)
    {
        ["screen/timeoutMs"] = 3_600_000,
        [MicrophoneGain] = 100,
    };

    /// <summary>
    /// Keys listed here apply only to the named profile IDs; keys absent from this table apply to
    /// every profile.
    /// </summary>
    private static readonly Dictionary<string, string[]> Radios = new(StringComparer.Ordinal)
    {
        ["display/rotation"] = ["udo-8900-android81-armv7", "anysecu-w2pro-android11-armv7"],
        ["audio/p50NoiseReductionEnabled"] = ["hytera-p50-android12-armv7"],
        ["audio/f400NoiseReductionEnabled"] = ["uniwa-f400-android15-arm64"],
    };

    public static void Validate(IReadOnlyDictionary<string, string> preferences)
    {
        // The expanded microphone range is read once before the loop, so the gain bound does not
        // depend on the order of the entries.
        bool expanded = MicrophoneExpandedRangeEnabled(preferences);
        foreach (var (key, value) in preferences)
        {
            if (Choices.TryGetValue(key, out string[]? choices))
            {
                // The reference test against Booleans works because every boolean key shares that
                // one array. Boolean values are compared lowercased, so "True" passes, while the
                // other choices must match exactly.
                if (value is null || !choices.Contains(choices == Booleans ? value.ToLowerInvariant() : value))
                    throw new InvalidOperationException($"Preference {key} must be one of: {string.Join(", ", choices)}.");
            }
            else if (Maximums.TryGetValue(key, out int maximum))
            {
                // Gain is normally 0 to 100. With audio/microphoneExpandedRange set to true, a
                // gain of 150 passes but 250 still fails.
                if (key == MicrophoneGain && expanded) maximum = 200;
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) || number < 0 || number > maximum)
                    throw new InvalidOperationException($"Preference {key} must be a whole number from 0 to {maximum}.");
            }
            else throw new InvalidOperationException($"Unknown radio preference {key}.");
        }
    }

    public static Dictionary<string, string> Read(Dictionary<string, Dictionary<string, string>> sections)
    {
        Dictionary<string, string> preferences = [];
        foreach (string key in Choices.Keys.Concat(Maximums.Keys))
        {
            // A key such as audio/microphoneGain splits into section "audio" and entry
            // "microphoneGain". Section entries outside the known keys are ignored.
            string[] parts = key.Split('/');
            if (sections.TryGetValue(parts[0], out var section) && section.TryGetValue(parts[1], out string? value))
                preferences[key] = value.Trim();
        }
        return preferences;
    }

    public static bool SupportedOn(string key, DeviceProfile profile)
        => !Radios.TryGetValue(key, out string[]? radios) || radios.Contains(profile.Id);

    public static string Normalize(string key, string value, bool microphoneOverride, DeviceProfile profile)
    {
        if (Choices.TryGetValue(key, out string[]? choices))
            return choices == Booleans ? value.ToLowerInvariant() : value;
        // int.Parse throws on non-numeric text, so values should pass Validate before they reach
        // this method.
        int number = int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        // Without the override, a gain from the expanded range is clamped: "150" becomes "100".
        if (key == MicrophoneGain && !microphoneOverride) number = Math.Min(number, 100);
        return number.ToString(CultureInfo.InvariantCulture);
    }

    public static bool MicrophoneExpandedRangeEnabled(IReadOnlyDictionary<string, string> preferences)
        => preferences.TryGetValue(MicrophoneExpandedRange, out string? value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}
