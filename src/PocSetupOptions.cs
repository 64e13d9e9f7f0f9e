/*
 * Parses, stores and re-serializes four lists of talkgroup IDs, used as scan and talkgroup include
 * and exclude filters.
 */
namespace TelnoNix;

internal sealed class PocSetupOptions
{
    public List<int> ScanInclude { get; init; } = [];
    public List<int> ScanExclude { get; init; } = [];
    public List<int> TgInclude { get; init; } = [];
    public List<int> TgExclude { get; init; } = [];

    public string ScanIncludeText => string.Join(",", ScanInclude);
    public string ScanExcludeText => string.Join(",", ScanExclude);
    public string TgIncludeText => string.Join(",", TgInclude);
    public string TgExcludeText => string.Join(",", TgExclude);

    public static PocSetupOptions Parse(string scanInclude, string scanExclude, string tgInclude, string tgExclude) => new()
    {
        ScanInclude = ParseIds(scanInclude, "scan include"),
        ScanExclude = ParseIds(scanExclude, "scan exclude"),
        TgInclude = ParseIds(tgInclude, "talkgroup include"),
        TgExclude = ParseIds(tgExclude, "talkgroup exclude"),
    };

    public string ToWireText()
        => $"scanInclude={ScanIncludeText};scanExclude={ScanExcludeText};tgInclude={TgIncludeText};tgExclude={TgExcludeText}";

    private static List<int> ParseIds(string text, string filter)
    {
        List<int> ids = [];
        // Commas and whitespace both separate IDs, and empty entries are dropped. For example,
        // "10, 20 10" yields [10, 20], because the duplicate check below keeps only the first 10.
        foreach (string entry in text.Split([',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // NumberStyles.None rejects signs and spaces, so "+5" and "-5" both fail. The range
            // caps IDs at 24 bits.
            if (!int.TryParse(entry, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int id) || id is < 1 or > 0xFFFFFF)
                throw new InvalidOperationException($"The {filter} filter has an invalid talkgroup ID \"{entry}\"; use IDs from 1 to 16777215.");
            if (!ids.Contains(id)) ids.Add(id);
        }
        return ids;
    }
}
