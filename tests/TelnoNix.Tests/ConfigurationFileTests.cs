namespace TelnoNix.Tests;

public sealed class ConfigurationFileTests
{
    private static readonly InstallerServer Depot = new()
    { Id = "depot", Name = "Depot", Host = "poc.example.net", ApiUrl = "https://poc.example.net/api", ControlPort = 5060, RtpPort = 40000 };

    private static string Document(string format = ConfigurationFile.Format, int schema = 1)
        => "{\"format\":\"" + format + "\",\"schemaVersion\":" + schema + ",\"settings\":{\"activeRadioId\":0}}";

    [Fact]
    public void SerializeThenDeserializeKeepsTheSettingsAndCarriesTheServerOnce()
    {
        string text = ConfigurationFile.Serialize(new PortableConfiguration
        {
            Server = Depot,
            Settings = new MessagingSettings { ActiveRadioId = 7, RadioIdentities = [new() { RadioId = 7, Callsign = "VR2ABC" }], Server = Depot },
        });
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "poc.example.net/api"));
        PortableConfiguration back = ConfigurationFile.Deserialize(text);
        Assert.Equal(Depot, back.Server);
        Assert.Equal("VR2ABC", Assert.Single(back.Settings.RadioIdentities).Callsign);
    }

    [Fact]
    public void DeserializeRefusesWrongFormatsDuplicatesNewerSchemasAndLargeFiles()
    {
        ConfigurationFile.Deserialize(Document());
        Assert.Contains("not a valid", Assert.Throws<InvalidOperationException>(() => ConfigurationFile.Deserialize(Document("other-format"))).Message);
        Assert.Contains("not a valid", Assert.Throws<InvalidOperationException>(() =>
            ConfigurationFile.Deserialize(Document().Replace("\"settings\"", "\"Format\":\"x\",\"settings\""))).Message);
        Assert.Contains("newer", Assert.Throws<InvalidOperationException>(() => ConfigurationFile.Deserialize(Document(schema: 2))).Message);
        Assert.Contains("1 MiB", Assert.Throws<InvalidOperationException>(() =>
            ConfigurationFile.Deserialize(Document() + new string(' ', ConfigurationFile.MaximumBytes))).Message);
        Assert.Contains("missing settings section", Assert.Throws<InvalidOperationException>(() =>
            ConfigurationFile.Deserialize(Document().Replace("\"activeRadioId\":0", "\"allStar\":null"))).Message);
    }

    [Fact]
    public void ValidateServerRefusesBadAddressesAndPorts()
    {
        ConfigurationFile.ValidateServer(Depot);
        foreach (InstallerServer server in new[]
        {
            Depot with { ApiUrl = "ftp://poc.example.net" },
            Depot with { ApiUrl = "https://user:pw@poc.example.net" },
            Depot with { Host = "poc example" },
            Depot with { ControlPort = 0 },
            Depot with { RtpPort = 65536 },
        })
            Assert.Throws<InvalidOperationException>(() => ConfigurationFile.ValidateServer(server));
    }

    [Fact]
    public void ResolveServerMatchesByIdThenByHost()
    {
        InstallerServer byId = Depot with { Id = "DEPOT", Host = "new.example.net" };
        InstallerServer byHost = Depot with { Id = "other" };
        Assert.Same(byId, ConfigurationFile.ResolveServer(Depot, [byHost, byId]));
        Assert.Same(byHost, ConfigurationFile.ResolveServer(Depot with { Id = "profile-default" }, [byId, byHost]));
        InstallerServer unknown = Depot with { Id = "", Host = "elsewhere.example.net" };
        Assert.Same(unknown, ConfigurationFile.ResolveServer(unknown, [byId]));
    }
}
