/*
 * Converts between plain strings and escaped INI value text: EncodeScalar writes the escaped form
 * and Decode reverses it.
 */
using System.Globalization;
using System.Text;

namespace TelnoNix;

// String values as Qt's QSettings writes and reads them in an INI file.
internal static class QtIniValueCodec
{
    public static string EncodeScalar(string value, bool structural)
    {
        StringBuilder text = new();
        foreach (char c in value)
        {
            text.Append(c switch
            {
                '\\' => @"\\",
                '"' => "\\\"",
                '\n' => @"\n",
                '\r' => @"\r",
                '\t' => @"\t",
                _ when char.IsControl(c) => $"\\x{(int)c:x4}",
                _ => c.ToString(),
            });
        }
        // Values containing separators or starting or ending with a space are quoted so those
        // characters stay literal; structural forces quoting for any value.
        bool quote = structural || value.IndexOfAny([',', ';', '=']) >= 0 || value.StartsWith(' ') || value.EndsWith(' ');
        return quote ? "\"" + text + "\"" : text.ToString();
    }

    public static string Decode(string raw)
    {
        string value = raw.Trim();
        StringBuilder text = new();
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Bare quotes are dropped wherever they appear; an escaped quote survives through the
            // escape branch below.
            if (c == '"') continue;
            // A backslash at the very end of the text is kept as a literal character.
            if (c != '\\' || i + 1 == value.Length) { text.Append(c); continue; }
            char escaped = value[++i];
            if (escaped == 'x')
            {
                int digits = 0;
                while (digits < 4 && i + 1 + digits < value.Length && char.IsAsciiHexDigit(value[i + 1 + digits])) digits++;
                // A \x with no hex digits after it decodes to a plain x.
                text.Append(digits == 0 ? 'x' : (char)int.Parse(value.AsSpan(i + 1, digits), NumberStyles.HexNumber));
                i += digits;
            }
            else text.Append(escaped switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => escaped });
        }
        return text.ToString();
    }
}
