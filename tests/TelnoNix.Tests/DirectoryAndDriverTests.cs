using System.Net;

namespace TelnoNix.Tests;

public sealed class AllStarDirectoryClientTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telnonix-allstar-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    private Task<AllStarNodeInfo> Lookup(HttpStatusCode status, string body, string node)
        => new AllStarDirectoryClient(new HttpClient(new Answer(status, body)), Path.Combine(_folder, "directory.txt")).LookupAsync(node, CancellationToken.None);

    [Fact]
    public void ParseDirectoryKeepsValidNodesOnceAndCleansTheirText()
    {
        var nodes = AllStarDirectoryClient.ParseDirectory(
            "2000|VR2ABC|Harbour\u0007 hub|Hong Kong\n0123|BAD|x|y\nnot a line\n2000|LATER|x|y\n3000|" + new string('C', 40) + "|d|l|extra");
        Assert.Equal(["2000", "3000"], nodes.Keys.Order());
        Assert.Equal(new AllStarNodeInfo("2000", "VR2ABC", "Harbour hub", "Hong Kong"), nodes["2000"]);
        Assert.Equal(32, nodes["3000"].Callsign.Length);
        Assert.Equal("l|extra", nodes["3000"].Location);
    }

    [Fact]
    public async Task LookupDownloadsTheDirectoryAndCachesIt()
    {
        Assert.Equal("VR2ABC", (await Lookup(HttpStatusCode.OK, "2000|VR2ABC|Hub|Hong Kong\n", "2000")).Callsign);
        Assert.True(File.Exists(Path.Combine(_folder, "directory.txt")));
    }

    [Fact]
    public async Task LookupRefusesAFailedAnOversizedOrAnEmptyDirectoryAndAnUnknownNode()
    {
        Assert.Contains("unavailable", (await Assert.ThrowsAsync<InvalidOperationException>(() => Lookup(HttpStatusCode.ServiceUnavailable, "", "2000"))).Message);
        Assert.Contains("size limit", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Lookup(HttpStatusCode.OK, new string('x', 8 * 1024 * 1024 + 1), "2000"))).Message);
        Assert.Contains("invalid node directory", (await Assert.ThrowsAsync<InvalidOperationException>(() => Lookup(HttpStatusCode.OK, "<html/>", "2000"))).Message);
        Assert.Contains("not in the public description directory", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Lookup(HttpStatusCode.OK, "2000|VR2ABC|Hub|Hong Kong\n", "3000"))).Message);
    }
}

public sealed class DriverServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("telnonix-drivers-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void BundledDriversAreTheInfFilesInTheProfilesFolder()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "drivers", "shared", "x64"));
        File.WriteAllText(Path.Combine(_folder, "drivers", "shared", "x64", "b.inf"), "");
        File.WriteAllText(Path.Combine(_folder, "drivers", "shared", "a.inf"), "");
        File.WriteAllText(Path.Combine(_folder, "drivers", "shared", "readme.txt"), "");
        DriverService drivers = new(_folder);

        DeviceProfile shared = new() { Id = "uniwa-f400-android15-arm64", DriverDirectory = "shared" };
        Assert.True(drivers.HasBundledDriver(shared));
        Assert.Equal(["a.inf", "b.inf"], drivers.BundledDriverInfs(shared).Select(Path.GetFileName));
        Assert.False(drivers.HasBundledDriver(new DeviceProfile { Id = "uniwa-f400-android15-arm64" }));
        Assert.Empty(drivers.BundledDriverInfs(new DeviceProfile { Id = "uniwa-f400-android15-arm64" }));
    }

    [Fact]
    public void UsbIdsAreMatchedIgnoringCaseAndTheUsbOneComesFirst()
    {
        DeviceProfile profile = new() { AdbHardwareIds = [@"ACPI\VEN_1", @"usb\VID_2E04&PID_C025"] };
        Assert.True(DriverService.LooksLikeProfileUsb([@"ADB Interface :: USB\VID_2E04&PID_C025\0123"], profile));
        Assert.False(DriverService.LooksLikeProfileUsb([@"Hub :: USB\ROOT_HUB30\4"], profile));
        Assert.False(DriverService.LooksLikeProfileUsb([@"Hub :: USB\ROOT_HUB30\4"], new DeviceProfile()));
        Assert.Equal(@"usb\VID_2E04&PID_C025", DriverService.PrimaryHardwareId(profile));
        Assert.Equal(@"ACPI\VEN_1", DriverService.PrimaryHardwareId(new DeviceProfile { AdbHardwareIds = [@"ACPI\VEN_1"] }));
        Assert.Equal("unknown", DriverService.PrimaryHardwareId(new DeviceProfile()));
    }
}
