/*
 * Fixed help text that walks a user through enabling Developer options and USB debugging on an
 * Android radio, stored as titled sections. DeveloperModeInstructions rebuilds one string on every
 * read: the introduction first, then each section's title and text.
 */
using System.Collections.Generic;
using System.Linq;

namespace TelnoNix;

/// <summary>
/// Pairs a heading with its body; a body's numbered steps are already separated by blank lines.
/// </summary>
internal sealed record TroubleshootingSection(string Title, string Text);

internal static class TroubleshootingHelp
{
    public const string DeveloperModeTitle = "Enable Developer options and USB debugging";
    public const string AppliesTo = "Anysecu W2 Pro and UNIWA F400";
    public const string Introduction = "There are two parts: revealing the Developer options menu, then switching on USB debugging.";
    public const string ClosingMessage = "If any of the menus look different, send me a photo of the screen where you get stuck and I will help you from there.";
    public const string Author = "Jordan";

    /// <summary>
    /// For two sections A and B, the result is the introduction, a blank line, A's title, a blank
    /// line, A's text, a blank line, then B's title and text.
    /// </summary>
    public static string DeveloperModeInstructions =>
        $"{Introduction}\n\n" +
        string.Join("\n\n", DeveloperModeSections.Select(section => $"{section.Title}\n\n{section.Text}"));

    /// <summary>
    /// Sections appear in DeveloperModeInstructions in this list's order, and the last section has
    /// no numbered steps.
    /// </summary>
    public static IReadOnlyList<TroubleshootingSection> DeveloperModeSections { get; } =
    [
        new(
            "Reveal Developer options",
            "1. Turn the radio on and open Android Settings. Look for the cogwheel icon.\n\n" +
            "2. Scroll down and open About phone or About device. If you do not see it, look under System.\n\n" +
            "3. Find Build number. You may need to scroll to the bottom.\n\n" +
            "4. Tap Build number seven times in succession. If asked for a PIN, enter the radio's screen-unlock PIN.\n\n" +
            "5. You should see \"You are now a developer!\" If it says you are already a developer, this part is already done."
        ),
        new(
            "Switch on USB debugging",
            "1. Go back to the main Settings screen and look for Developer options. It may be inside System, then Advanced.\n\n" +
            "2. Open Developer options. If there is a main switch at the top, turn it On.\n\n" +
            "3. Scroll down to USB debugging and turn it On. Tap OK if asked to confirm.\n\n" +
            "That completes the settings on the radio."
        ),
        new(
            "Allow this computer",
            "Connect the radio to your computer with a USB data cable and keep the radio unlocked.\n\n" +
            "Once the computer's setup software tries to connect, the radio may show \"Allow USB debugging?\" Tap Allow or OK.\n\n" +
            "You can tick \"Always allow from this computer\" if it is your own computer."
        )
    ];
}
