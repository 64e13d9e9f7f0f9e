/*
 * Pairs SIM subscriptions with per-slot state strings and produces a one-line status summary.
 */
namespace TelnoNix;

internal sealed record CellularInfo(
    IReadOnlyList<SimSubscription> Subscriptions,
    string[] States)
{
    /// <summary>
    /// A SIM counts as ready only if its slot indexes into States and that entry, trimmed, is
    /// LOADED or READY.
    /// </summary>
    internal IReadOnlyList<SimSubscription> Ready => Subscriptions
        .Where(s => s.Slot < States.Length
            && (States[s.Slot].Trim() == "LOADED" || States[s.Slot].Trim() == "READY"))
        .ToArray();

    /// <summary>
    /// One non-ready SIM switches the whole summary to locked or loading; slots display one-based.
    /// </summary>
    internal string Summary => Subscriptions.Count == 0 ? "No active SIM detected."
        : Ready.Count == Subscriptions.Count
            ? string.Join(" ", Ready.Select(s => s.IsXcyctel
                ? $"SIM slot {s.Slot + 1}: XCYCTEL - qq / globaldata - IPv4."
                : $"SIM slot {s.Slot + 1}: carrier APN will be retained."))
            : "SIM locked or still loading.";
}
