/*
 * Holds the AllStar link settings and checks them, throwing InvalidOperationException with a
 * user-facing message at the first rule that is broken.
 */
namespace TelnoNix;

internal sealed record AllStarPreset(string Node, string Name);

internal sealed record AllStarNodeInfo(string Node, string Callsign, string Description, string Location);

internal sealed class AllStarSettings
{
    public bool Enabled { get; init; }
    public string Node { get; init; } = "";
    public string Password { get; init; } = "";
    public string Callsign { get; init; } = "";
    public List<AllStarPreset> Presets { get; init; } = [];

    public static bool ValidNode(string node)
        => node.Length is >= 4 and <= 7 && node[0] != '0' && node.All(char.IsAsciiDigit);

    public void Validate(bool requirePassword)
    {
        // The node is checked only when the feature is enabled or a node was entered, so a
        // disabled setting with an empty node passes.
        if ((Enabled || Node.Length > 0) && !ValidNode(Node))
            throw new InvalidOperationException("Enter a valid AllStar node number (4 to 7 digits).");
        // An empty password is accepted unless the caller passes requirePassword.
        if (Password.Length > 64 || Password.Any(char.IsControl) || (requirePassword && Password.Length == 0))
            throw new InvalidOperationException("Enter the AllStar node password (up to 64 characters).");
        if (Callsign.Length > 32 || Callsign.Any(char.IsControl))
            throw new InvalidOperationException("The AllStar callsign contains invalid text or exceeds 32 characters.");
        HashSet<string> nodes = [];
        foreach (AllStarPreset preset in Presets)
        {
            // HashSet.Add returns false for a repeat, so a second preset with the same node is
            // rejected just like a malformed one.
            if (!ValidNode(preset.Node) || !nodes.Add(preset.Node))
                throw new InvalidOperationException($"AllStar channel node \"{preset.Node}\" is invalid or listed twice.");
            if (string.IsNullOrWhiteSpace(preset.Name) || preset.Name.Length > 64 || preset.Name.Any(char.IsControl))
                throw new InvalidOperationException($"AllStar channel {preset.Node} needs a name of up to 64 characters.");
        }
    }
}
