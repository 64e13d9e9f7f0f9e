/*
 * Unit tests pin down the settings rules: how scalar ini values are quoted, escaped and read back,
 * how id filter lists are parsed and written as wire text, and how node and settings validation
 * and the portable-preference catalogue accept or refuse input. Each test builds its own input and
 * calls static or fresh-instance members directly. The only shared state is the read-only device
 * profile field used by the preference tests.
 */
namespace TelnoNix.Tests;

public sealed class QtIniValueCodecTests
{
    [Fact]
    public void EncodeEscapesControlCharactersAndQuotesWhereQtWould()
    {
        // Backslash and quote gain a backslash, newline, carriage return and tab become letter
        // escapes, and another control character becomes \x with four hex digits; with none of the
        // delimiters present the result stays unquoted.
        Assert.Equal(@"a\\b\""c\nd\r\te\x0001", QtIniValueCodec.EncodeScalar("a\\b\"c\nd\r\te\u0001", false));
        Assert.Equal("plain", QtIniValueCodec.EncodeScalar("plain", false));
        Assert.Equal("\"plain\"", QtIniValueCodec.EncodeScalar("plain", true));
        // A comma, semicolon, equals sign or edge whitespace forces quotes, just as passing true
        // does for plain text.
        Assert.Equal("\"a,b\"", QtIniValueCodec.EncodeScalar("a,b", false));
        Assert.Equal("\"a;b=c\"", QtIniValueCodec.EncodeScalar("a;b=c", false));
        Assert.Equal("\" padded \"", QtIniValueCodec.EncodeScalar(" padded ", false));
    }

    [Fact]
    public void DecodeUndoesEncodeTrimsUnquotedTextAndKeepsALeadingAt()
    {
        // Each value must round-trip in both quoting modes, including the empty string and a value
        // starting with "@@".
        foreach (string value in new[] { "a\\b\"c\nd\r\te\u0001f", " padded, with = and ; ", "@@secret", "" })
        {
            Assert.Equal(value, QtIniValueCodec.Decode(QtIniValueCodec.EncodeScalar(value, false)));
            Assert.Equal(value, QtIniValueCodec.Decode(QtIniValueCodec.EncodeScalar(value, true)));
        }
        // Unquoted edge whitespace is trimmed on decode, which is why padded values must be quoted
        // when encoded.
        Assert.Equal("trimmed", QtIniValueCodec.Decode("  trimmed "));
        // Unquoted text starting with a single "@" comes back unchanged.
        Assert.Equal("@Variant(x)", QtIniValueCodec.Decode("@Variant(x)"));
    }
}

public sealed class PocSetupOptionsTests
{
    [Fact]
    public void ParseSplitsOnCommasAndSpacesAndDropsDuplicates()
    {
        // Comma, space and newline all separate ids; the repeated 5 is dropped and first-seen
        // order is kept.
        PocSetupOptions options = PocSetupOptions.Parse("5, 7 5\n16777215", "", "1", "");
        Assert.Equal([5, 7, 16777215], options.ScanInclude);
        // The four filters are written in a fixed order, each comma-joined, and an empty filter
        // gives an empty value after its equals sign.
        Assert.Equal("scanInclude=5,7,16777215;scanExclude=;tgInclude=1;tgExclude=", options.ToWireText());
    }

    [Fact]
    public void ParseRefusesAnIdOutOfRangeOrNotANumberNamingTheFilter()
    {
        // 16777216 is one past the largest id accepted above, and 0 is refused too; the message
        // names the filter by its argument position.
        Assert.Contains("scan exclude", Assert.Throws<InvalidOperationException>(() => PocSetupOptions.Parse("", "16777216", "", "")).Message);
        Assert.Contains("talkgroup exclude", Assert.Throws<InvalidOperationException>(() => PocSetupOptions.Parse("", "", "", "0")).Message);
        // A semicolon is not a separator, so "12;13" is read as one token that is not a number.
        Assert.Contains("talkgroup include", Assert.Throws<InvalidOperationException>(() => PocSetupOptions.Parse("", "", "12;13", "")).Message);
    }
}

public sealed class AllStarSettingsTests
{
    [Fact]
    public void ValidNodeTakesFourToSevenDigitsWithoutALeadingZero()
    {
        // 2000 and 9999999 are the shortest and longest accepted forms.
        Assert.True(AllStarSettings.ValidNode("2000"));
        Assert.True(AllStarSettings.ValidNode("9999999"));
        Assert.False(AllStarSettings.ValidNode("999"));
        Assert.False(AllStarSettings.ValidNode("10000000"));
        Assert.False(AllStarSettings.ValidNode("02000"));
        Assert.False(AllStarSettings.ValidNode("20a0"));
        // Full-width digits are refused, so only ASCII digits count.
        Assert.False(AllStarSettings.ValidNode("２０００"));
    }

    [Fact]
    public void ValidateRefusesEachBrokenField()
    {
        // Default settings pass when no password is required.
        new AllStarSettings().Validate(requirePassword: false);
        AllStarSettings valid = new() { Enabled = true, Node = "52841", Password = "pw", Callsign = "VR2ABC", Presets = [new("2000", "Hub")] };
        valid.Validate(requirePassword: true);
        // Each entry breaks one rule: enabled with empty fields, a three-digit node, a
        // 65-character or tab-containing password, a 33-character callsign, a repeated preset
        // node, a preset node with a leading zero, and a blank or 65-character preset name.
        AllStarSettings[] broken =
        [
            new() { Enabled = true },
            new() { Node = "123" },
            new() { Password = new string('p', 65) },
            new() { Password = "p\tw" },
            new() { Callsign = new string('C', 33) },
            new() { Presets = [new("2000", "Hub"), new("2000", "Again")] },
            new() { Presets = [new("0200", "Hub")] },
            new() { Presets = [new("2000", " ")] },
            new() { Presets = [new("2000", new string('n', 65))] },
        ];
        foreach (AllStarSettings settings in broken)
            Assert.Throws<InvalidOperationException>(() => settings.Validate(requirePassword: false));
        // With requirePassword true, a valid node alone is not enough.
        Assert.Throws<InvalidOperationException>(() => new AllStarSettings { Node = "52841" }.Validate(requirePassword: true));
    }
}

public sealed class PortablePreferencesTests
{
    /// <summary>
    /// Only the id is set, so support checks below depend on the id alone.
    /// </summary>
    private static readonly DeviceProfile HyteraP50 = new() { Id = "hytera-p50-android12-armv7" };

    [Fact]
    public void ValidateRefusesUnknownKeysAndValuesOutsideTheirRow()
    {
        // 3600000 is the largest accepted timeout, and "TRUE" shows booleans are matched without
        // regard to case.
        PortablePreferences.Validate(new Dictionary<string, string> { ["screen/timeoutMs"] = "3600000", ["display/mode"] = "night", ["location/gpsEnabled"] = "TRUE" });
        // A key outside the catalogue is refused.
        Assert.Throws<InvalidOperationException>(() => PortablePreferences.Validate(new Dictionary<string, string> { ["screen/brightness"] = "5" }));
        Assert.Throws<InvalidOperationException>(() => PortablePreferences.Validate(new Dictionary<string, string> { ["display/mode"] = "dusk" }));
        Assert.Throws<InvalidOperationException>(() => PortablePreferences.Validate(new Dictionary<string, string> { ["screen/timeoutMs"] = "3600001" }));
        Assert.Throws<InvalidOperationException>(() => PortablePreferences.Validate(new Dictionary<string, string> { ["display/rotation"] = "45" }));
    }

    [Fact]
    public void MicrophoneGainGoesTo200OnlyWithTheExpandedRange()
    {
        // Gain 150 is refused unless the expanded-range key in the same dictionary is true; 201 is
        // refused even then.
        Assert.Throws<InvalidOperationException>(() => PortablePreferences.Validate(new Dictionary<string, string> { ["audio/microphoneGain"] = "150" }));
        var expanded = new Dictionary<string, string> { ["audio/microphoneGain"] = "150", ["audio/microphoneExpandedRange"] = "true" };
        PortablePreferences.Validate(expanded);
        Assert.Throws<InvalidOperationException>(() => PortablePreferences.Validate(new Dictionary<string, string>(expanded) { ["audio/microphoneGain"] = "201" }));
        Assert.True(PortablePreferences.MicrophoneExpandedRangeEnabled(expanded));
        Assert.Equal("150", PortablePreferences.Normalize("audio/microphoneGain", "150", true, HyteraP50));
        // With the expanded flag false, Normalize clamps 150 down to 100 instead of refusing it.
        Assert.Equal("100", PortablePreferences.Normalize("audio/microphoneGain", "150", false, HyteraP50));
        // Booleans are rewritten in lower case.
        Assert.Equal("false", PortablePreferences.Normalize("screen/sleepEnabled", "False", false, HyteraP50));
    }

    [Fact]
    public void SupportedOnFollowsTheRadiosColumn()
    {
        Assert.True(PortablePreferences.SupportedOn("audio/p50NoiseReductionEnabled", HyteraP50));
        Assert.False(PortablePreferences.SupportedOn("audio/f400NoiseReductionEnabled", HyteraP50));
        // Rotation is refused for one profile id and accepted for another.
        Assert.False(PortablePreferences.SupportedOn("display/rotation", HyteraP50));
        Assert.True(PortablePreferences.SupportedOn("display/rotation", new DeviceProfile { Id = "udo-8900-android81-armv7" }));
        Assert.True(PortablePreferences.SupportedOn("display/mode", HyteraP50));
    }

    [Fact]
    public void ReadGathersOnlyCatalogueKeys()
    {
        // Read joins section and key as "section/key" and keeps only catalogue entries, so
        // deviceSleepTimeoutMs and the server host are dropped.
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["screen"] = new(StringComparer.OrdinalIgnoreCase) { ["timeoutMs"] = "30000", ["deviceSleepTimeoutMs"] = "0" },
            ["server"] = new(StringComparer.OrdinalIgnoreCase) { ["host"] = "poc.example.net" },
        };
        Assert.Equal(new Dictionary<string, string> { ["screen/timeoutMs"] = "30000" }, PortablePreferences.Read(sections));
    }
}
