/*
 * Shared serializer settings: names match ignoring case; output is indented.
 */
using System.Text.Json;

namespace TelnoNix;

internal static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}
