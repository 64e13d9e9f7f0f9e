/*
 * Enum values for three desktop operating systems: Windows, macOS and Linux.
 */
namespace TelnoNix;

internal enum InstallerPlatform
{
    Windows,
    MacOS,
    Linux
}
