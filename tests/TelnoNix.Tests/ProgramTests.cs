using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelnoNix.Tests;

// Each job through telnonix's start, against stubs/adb with a new radio for every test.
public sealed class ProgramTests : IDisposable
{
    private static readonly string Repository = FindRepository();
    private readonly string _folder = Directory.CreateTempSubdirectory("telnonix-test-").FullName;
    private readonly string _radio;
    private readonly string _config;
    private readonly string _apk;

    static ProgramTests()
        => Environment.SetEnvironmentVariable("PATH", Path.Combine(Repository, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    public ProgramTests()
    {
        _radio = Path.Combine(_folder, "radio");
        Environment.SetEnvironmentVariable("RADIO_STUB_HOME", _radio);
        _config = WriteConfig("depot.json", _ => { });
        _apk = Path.Combine(_folder, "vallevio-poc.apk");
        File.WriteAllText(_apk, "apk");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task DevicesListsTheRadioWithItsProfile()
    {
        var (code, output) = await Run("devices");
        Assert.Equal(0, code);
        Assert.Contains("L71A2026001  device  model L71  SDK 30  profile l71-armv7", output);
    }

    [Fact]
    public async Task InstallSetsUpTheL71SimAndKeepsTheWorkingApnOnASecondRun()
    {
        var (code, output) = await Run("install", "--config", _config, "--apk", _apk);
        Assert.Equal(0, code);
        Assert.Contains("SIM slot 1: XCYCTEL qq / globaldata (IPv4) selected and verified.", output);
        Assert.Contains("Mobile data and global/per-SIM data roaming verified on.", output);
        Assert.EndsWith("Provisioning complete.", output.Trim());
        Assert.Contains("1\\radioId=2300101", RadioSettings());
        Assert.Equal("net.vallevio.poc/.PocActivity", (string?)State()["home"]);
        Assert.Equal("2000", (await Shell("id -u")).Output.Trim());
        Assert.True((bool)State()["enforcing"]!);
        Assert.Equal("10123:10123", (string?)State()["owners"]!["/sys/class/leds/red/brightness"]);
        Assert.False(File.GetUnixFileMode(Path.Combine(_radio, "root/sys/class/leds/red/brightness")).HasFlag(UnixFileMode.OtherWrite));

        (code, output) = await Run("install", "--config", _config, "--apk", _apk);
        Assert.Equal(0, code);
        Assert.Contains("working APN retained", output);
        Assert.Single(Regex.Matches((await Shell("content query --uri content://telephony/carriers --projection _id")).Output, "^Row:", RegexOptions.Multiline));
    }

    [Fact]
    public async Task InstallOnAHyteraP50WithoutRootUsesTheProviderAndSetsTheSideKeys()
    {
        Directory.CreateDirectory(_radio);
        JsonNode radio = JsonNode.Parse(File.ReadAllText(Path.Combine(Repository, "stubs", "radio.json")))!;
        radio["model"] = "HYT-P50";
        radio["sdk"] = 31;
        radio["rootAllowed"] = false;
        File.WriteAllText(Path.Combine(_radio, "radio.json"), radio.ToJsonString());
        string config = WriteConfig("no-allstar.json", settings => settings["allStar"] = new JsonObject
            { ["enabled"] = false, ["node"] = "", ["password"] = "", ["callsign"] = "", ["presets"] = new JsonArray() });

        var (code, output) = await Run("install", "--config", config, "--apk", _apk);

        Assert.Equal(0, code);
        Assert.Contains("Private settings access is unavailable; using the protected provisioning service.", output);
        Assert.Equal("0", (string?)State()["settings"]!["secure"]!["sk_key_short_click_function"]);
        Assert.Equal("0", (string?)State()["settings"]!["secure"]!["sk_key_long_click_function"]);
        Assert.Contains("[pocOptions]", RadioSettings());
    }

    [Fact]
    public async Task ReadSavesWhatInstallWrote()
    {
        await Run("install", "--config", _config, "--apk", _apk);
        string saved = Path.Combine(_folder, "saved.json");

        Assert.Equal(0, (await Run("read", "--out", saved)).Code);

        MessagingSettings settings = (await ConfigurationFile.LoadAsync(saved, CancellationToken.None)).Settings;
        Assert.Equal([2300101, 2300102], settings.RadioIdentities.Select(entry => entry.RadioId));
        Assert.Equal("Yard office", Assert.Single(settings.AddressBook).Name);
        Assert.Equal("On my way, ETA 10 minutes", Assert.Single(settings.SmsTemplates).Text);
        Assert.Equal("scanInclude=100,200;scanExclude=;tgInclude=100;tgExclude=9", settings.PocOptions.ToWireText());
        Assert.Equal("harbour-42", settings.AllStar.Password);
        Assert.Equal("Harbour hub", Assert.Single(settings.AllStar.Presets).Name);
        Assert.Equal("night", settings.Preferences["display/mode"]);
        Assert.Equal("80", settings.Preferences["audio/microphoneGain"]);
    }

    [Fact]
    public async Task UpdateWritesTheChangedEntries()
    {
        await Run("install", "--config", _config, "--apk", _apk);
        string changed = WriteConfig("changed.json", settings =>
        {
            settings["smsTemplates"]!.AsArray().Add(new JsonObject { ["text"] = "Back at base" });
            settings["preferences"]!["display/mode"] = "day";
        });

        var (code, output) = await Run("update", "--config", changed, "--autostart", "off");

        Assert.Equal(0, code);
        Assert.Contains("update complete", output);
        string text = RadioSettings();
        Assert.Contains("2\\text=Back at base", text);
        Assert.Contains("mode=\"day\"", text);
        Assert.Equal("com.android.launcher3/.Launcher", (string?)State()["home"]);
    }

    [Fact]
    public async Task AllStarReadShowsTheRadiosAccount()
    {
        await Run("install", "--config", _config, "--apk", _apk);
        var (code, output) = await Run("allstar", "read");
        Assert.Equal(0, code);
        Assert.Contains("AllStar enabled, node 52841, callsign VR2ABC, password set", output);
        Assert.Contains("52842  Harbour hub", output);
    }

    [Fact]
    public async Task AllStarVerifyAnswersVerifiedOrRejected()
    {
        await new AdbClient().InstallAsync("L71A2026001", _apk, CancellationToken.None);
        var (code, output) = await Run("allstar", "verify", "--config", _config);
        Assert.Equal(0, code);
        Assert.Contains("AllStar node 52841: account verified.", output);

        string wrong = WriteConfig("wrong.json", settings => settings["allStar"]!["password"] = "not-the-password");
        (code, output) = await Run("allstar", "verify", "--config", wrong);
        Assert.Equal(1, code);
        Assert.Contains("AllStar rejected this node number/password.", output);
    }

    [Fact]
    public async Task AllStarSyncWritesTheNewPresets()
    {
        await Run("install", "--config", _config, "--apk", _apk);
        string synced = WriteConfig("synced.json", settings =>
            settings["allStar"]!["presets"]!.AsArray().Add(new JsonObject { ["node"] = "2000", ["name"] = "Test node" }));

        var (code, output) = await Run("allstar", "sync", "--config", synced);

        Assert.Equal(0, code);
        Assert.Contains("Synced AllStar account and 2 channel preset(s)", output);
        Assert.Contains("{\\\"Node\\\":\\\"2000\\\",\\\"Name\\\":\\\"Test node\\\"}", RadioSettings());
    }

    [Fact]
    public async Task AllStarLookupReadsTheDirectoryCache()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        Directory.CreateDirectory(Path.Combine(_folder, "TelnoNix"));
        File.WriteAllText(Path.Combine(_folder, "TelnoNix", "allstar-directory.txt"), "52842|VR2XYZ|Harbour hub|Hong Kong\n");

        var (code, output) = await Run("allstar", "lookup", "52842");

        Assert.Equal(0, code);
        Assert.Contains("Node 52842: VR2XYZ, Harbour hub, Hong Kong", output);
    }

    [Fact]
    public async Task SimShowsTheSimSummary()
    {
        var (code, output) = await Run("sim");
        Assert.Equal(0, code);
        Assert.Contains("SIM slot 1: XCYCTEL - qq / globaldata - IPv4.", output);
        Assert.Equal(0, (await Run("sim", "--serial", "L71A2026001")).Code);
    }

    [Fact]
    public async Task WifiConfigureJoinsANetworkThatStatusThenShows()
    {
        await new AdbClient().InstallAsync("L71A2026001", _apk, CancellationToken.None);
        var (code, output) = await Run("wifi", "configure", "Depot", "--security", "wpa2", "--password", "depot-radio-net");
        Assert.Equal(0, code);
        Assert.Contains("\"Status\": \"connected\"", output);

        (code, output) = await Run("wifi", "status");
        Assert.Equal(0, code);
        Assert.Contains("\"ssid\": \"Depot\"", output);

        (code, output) = await Run("wifi", "configure", "Depot", "--password", "12345");
        Assert.Equal(1, code);
        Assert.Contains("WPA2 passwords must contain 8 to 63 characters.", output);
    }

    [Fact]
    public async Task WifiScanListsTheNetworksInRange()
    {
        await new AdbClient().InstallAsync("L71A2026001", _apk, CancellationToken.None);
        var (code, output) = await Run("wifi", "scan");
        Assert.Equal(0, code);
        Assert.Contains("\"ssid\": \"Yard Guest\"", output);
    }

    [Fact]
    public async Task WifiForgetRemovesTheManagedNetwork()
    {
        await new AdbClient().InstallAsync("L71A2026001", _apk, CancellationToken.None);
        await Run("wifi", "configure", "Yard Guest");
        var (code, output) = await Run("wifi", "forget", "Yard Guest");
        Assert.Equal(0, code);
        Assert.Contains("\"Status\": \"forgotten\"", output);
        Assert.Empty(State()["wifi"]!["managed"]!.AsArray());
    }

    [Fact]
    public async Task AutoStartSetsAndReadsTheHomeApp()
    {
        await new AdbClient().InstallAsync("L71A2026001", _apk, CancellationToken.None);
        Assert.Equal(0, (await Run("autostart", "on")).Code);
        Assert.Equal("net.vallevio.poc/.PocActivity", (string?)State()["home"]);
        var (code, output) = await Run("autostart", "--serial", "L71A2026001");
        Assert.Equal(0, code);
        Assert.Contains("Power-on startup on", output);

        await Run("autostart", "off");
        (code, output) = await Run("autostart");
        Assert.Equal(0, code);
        Assert.Contains("Power-on startup off: the Home app is com.android.launcher3/.Launcher.", output);
    }

    [Fact]
    public async Task DriverStatusListsTheUsbDevices()
    {
        string devices = Path.Combine(_folder, "usb.txt");
        File.WriteAllText(devices, "Android ADB Interface :: USB\\VID_18D1&PID_4EE7\\0123\nPCI Express Root Port :: PCI\\VEN_8086&DEV_A110\\3\n");
        Environment.SetEnvironmentVariable("USB_STUB_DEVICES", devices);

        var (code, output) = await Run("driver", "status", "--profile", "uniwa-f400-android15-arm64");

        Assert.Equal(0, code);
        Assert.Contains("No bundled UNIWA F400 driver is present.", output);
        Assert.Contains("1 USB device(s) connected.", output);
        Assert.Contains("Android ADB Interface :: USB\\VID_18D1&PID_4EE7\\0123", output);
        Assert.Contains("UNIWA F400 USB ID USB\\VID_18D1&PID_4EE7: connected.", output);
    }

    [Fact]
    public async Task HelpShowsTheDeveloperModeInstructions()
    {
        var (code, output) = await Run("help", "developer-mode");
        Assert.Equal(0, code);
        Assert.StartsWith(TroubleshootingHelp.DeveloperModeTitle, output);
        Assert.Contains("Tap Build number seven times", output);
        Assert.Contains(TroubleshootingHelp.ClosingMessage, output);
    }

    [Fact]
    public async Task AnUnknownCommandPrintsTheUsage()
    {
        var (code, output) = await Run("frobnicate");
        Assert.Equal(2, code);
        Assert.StartsWith("Usage:", output);
    }

    private static async Task<(int Code, string Output)> Run(params string[] args)
    {
        TextWriter standardOutput = Console.Out, standardError = Console.Error;
        StringWriter output = new();
        Console.SetOut(output);
        Console.SetError(output);
        try { return (await Program.Main(args), output.ToString()); }
        finally
        {
            Console.SetOut(standardOutput);
            Console.SetError(standardError);
        }
    }

    private static Task<ProcessResult> Shell(string command)
        => new AdbClient().ShellAsync("L71A2026001", command, CancellationToken.None);

    private JsonNode State() => JsonNode.Parse(File.ReadAllText(Path.Combine(_radio, "state.json")))!;

    private string RadioSettings()
        => File.ReadAllText(Path.Combine(_radio, "root/data/data/net.vallevio.poc/files/settings/VALLEVIO/VALLEVIO POC.conf"));

    // The README's example configuration, changed as the test needs.
    private string WriteConfig(string name, Action<JsonNode> change)
    {
        string readme = File.ReadAllText(Path.Combine(Repository, "README.md"));
        JsonNode config = JsonNode.Parse(Regex.Match(readme, "```json\n(.*?)```", RegexOptions.Singleline).Groups[1].Value)!;
        change(config["settings"]!);
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, config.ToJsonString());
        return path;
    }

    private static string FindRepository()
    {
        string? folder = AppContext.BaseDirectory;
        while (folder is not null && !File.Exists(Path.Combine(folder, "stubs", "adb"))) folder = Path.GetDirectoryName(folder);
        return folder ?? throw new DirectoryNotFoundException("stubs/adb was not found above the test folder.");
    }
}
