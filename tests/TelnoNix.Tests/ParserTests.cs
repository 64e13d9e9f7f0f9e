namespace TelnoNix.Tests;

public sealed class CellularParserTests
{
    private const string XcyctelApn = "Row: 0 _id=4, name=qq, apn=globaldata, numeric=45400, protocol=IP, roaming_protocol=IP, authtype=-1, " +
        "carrier_enabled=1, type=" + CellularProvisioner.XcyctelTypes + ", proxy=, port=, mmsc=NULL, mmsproxy=, mmsport=, mvno_type=, " +
        "mvno_match_data=, bearer=0, bearer_bitmask=0, user_length=0, password_length=NULL";

    [Fact]
    public void ParseRowsKeepsCommasInsideValues()
    {
        var row = Assert.Single(CellularProvisioner.ParseRows("noise\n" + XcyctelApn + "\n"));
        Assert.Equal(CellularProvisioner.XcyctelTypes, row["type"]);
        Assert.Equal("", row["proxy"]);
        Assert.Equal("NULL", row["password_length"]);
    }

    [Fact]
    public void ParseSubscriptionsDropsInactiveRowsAndOrdersBySlot()
    {
        var sims = CellularProvisioner.ParseSubscriptions(
            "Row: 0 _id=5, sim_id=1, mcc=454, mnc=0, issuer_prefix=89103000, data_roaming=1, volte_vt_enabled=NULL\n" +
            "Row: 1 _id=2, sim_id=-1, mcc=454, mnc=00, issuer_prefix=89103000, data_roaming=0, volte_vt_enabled=0\n" +
            "Row: 2 _id=3, sim_id=0, mcc=460, mnc=01, issuer_prefix=89860000, data_roaming=0, volte_vt_enabled=1");
        Assert.Equal([0, 1], sims.Select(sim => sim.Slot));
        Assert.False(sims[0].IsXcyctel);
        Assert.True(sims[1].IsXcyctel);
        Assert.Equal(1, sims[1].Roaming);
        Assert.Null(sims[1].Volte);
    }

    [Fact]
    public void IsWorkingXcyctelApnRefusesAnyChangedField()
    {
        var row = CellularProvisioner.ParseRows(XcyctelApn)[0];
        Assert.True(CellularProvisioner.IsWorkingXcyctelApn(row));
        Assert.False(CellularProvisioner.IsWorkingXcyctelApn(new(row) { ["user_length"] = "4" }));
        Assert.False(CellularProvisioner.IsWorkingXcyctelApn(new(row) { ["type"] = "default,mms" }));
        Assert.False(CellularProvisioner.IsWorkingXcyctelApn(new(row) { ["proxy"] = "proxy.example.net" }));
        Assert.False(CellularProvisioner.IsWorkingXcyctelApn(new(row) { ["protocol"] = "IPV4V6" }));
    }

    [Fact]
    public void SummaryTellsNoSimLockedOrEachSlotsApn()
    {
        SimSubscription xcyctel = new(1, 0, "454", "00", "89103000", 0, 0);
        SimSubscription other = new(2, 1, "460", "01", "89860000", 0, 0);
        Assert.Equal("No active SIM detected.", new CellularInfo([], ["LOADED"]).Summary);
        Assert.Equal("SIM locked or still loading.", new CellularInfo([xcyctel], ["PIN_REQUIRED"]).Summary);
        Assert.Equal("SIM slot 1: XCYCTEL - qq / globaldata - IPv4. SIM slot 2: carrier APN will be retained.",
            new CellularInfo([xcyctel, other], ["LOADED", " READY"]).Summary);
    }
}

public sealed class ProvisioningParserTests
{
    private const string Component = "net.vallevio.poc/.KeyService";

    private static ProcessResult Ok(string output) => new(0, output, "");

    [Fact]
    public void RequireAllStarVerifiedPassesOnlyAVerifiedAccount()
    {
        ProvisioningService.RequireAllStarVerified(Ok("Result: Bundle[{status=ok, allstarAuth=verified}]"));
        Assert.Contains("rejected", Assert.Throws<InvalidOperationException>(() =>
            ProvisioningService.RequireAllStarVerified(Ok("Result: Bundle[{status=ok, allstarAuth=rejected}]"))).Message);
        Assert.Contains("invalid", Assert.Throws<InvalidOperationException>(() =>
            ProvisioningService.RequireAllStarVerified(Ok("Result: Bundle[{allstarAuth=invalid-request, status=ok}]"))).Message);
        Assert.Contains("could not complete", Assert.Throws<InvalidOperationException>(() =>
            ProvisioningService.RequireAllStarVerified(Ok("Result: Bundle[{status=okay, allstarAuth=verified}]"))).Message);
        Assert.Contains("could not reach", Assert.Throws<InvalidOperationException>(() =>
            ProvisioningService.RequireAllStarVerified(Ok("Result: Bundle[{status=ok}]"))).Message);
    }

    [Fact]
    public void HardwareKeyServiceIsBoundNeedsItsOwnBoundRecord()
    {
        static string Record(string component, string bound) =>
            $"  * ServiceRecord{{1a u0 {component}}}\n    permission=android.permission.BIND_ACCESSIBILITY_SERVICE\n" +
            $"    app=ProcessRecord{{2b 42:net.vallevio.poc/u0a1}}\n    requested=true received=true hasBound={bound}\n";
        Assert.True(ProvisioningService.HardwareKeyServiceIsBound(Ok(Record("net.vallevio.poc/net.vallevio.poc.KeyService", "true")), Component));
        Assert.False(ProvisioningService.HardwareKeyServiceIsBound(Ok(Record(Component, "false") + Record("other/.Service", "true")), Component));
        Assert.False(ProvisioningService.HardwareKeyServiceIsBound(new(1, Record(Component, "true"), ""), Component));
    }

    [Fact]
    public void ParseSimInfoAndTheSubscriptionServiceReadEachSubscription()
    {
        Assert.Equal([new TelephonySubscription(3, 1, 1, 0), new TelephonySubscription(4, -1, null, null)],
            ProvisioningService.ParseSimInfo("Row: 0 _id=3, sim_id=1, volte_vt_enabled=1, data_roaming=0\r\nRow: 1 _id=4\nNo result"));
        Assert.Equal([new TelephonySubscription(7, 0, 1, 1)], ProvisioningService.ParseSubscriptionService(
            "Active subscriptions:\n  SubscriptionInfoInternal: id=7 simSlotIndex=0 isEnhanced4GModeEnabled=1 dataRoaming=1\n" +
            "All subscriptions:\n  SubscriptionInfoInternal: id=8 simSlotIndex=-1 dataRoaming=0\n"));
        Assert.Empty(ProvisioningService.ParseSubscriptionService("no subscriptions"));
    }

    [Fact]
    public void FindPreferenceCenterTapsTheRowHoldingTheSwitch()
    {
        const string screen = """
            <hierarchy><node bounds="[0,0][720,1280]">
              <node bounds="[0,300][720,420]"><node text="Roaming" bounds="[40,320][300,360]"/>
                <node resource-id="android:id/switch_widget" bounds="[600,330][680,410]"/></node>
              <node text="Mobile data" bounds="[0,200][720,290]"/>
            </node></hierarchy>
            """;
        Assert.Equal(new UiPoint(360, 360), ProvisioningService.FindPreferenceCenter(screen, "roaming"));
        Assert.Null(ProvisioningService.FindPreferenceCenter(screen, "Wi-Fi calling"));
    }

    [Fact]
    public void ContentToolSupportsWriteReadsTheUsage()
    {
        Assert.True(ProvisioningService.ContentToolSupportsWrite(Ok("usage: adb shell content read --uri <URI>\n  usage: adb shell content write --uri <URI> [--user <USER_ID>]")));
        Assert.False(ProvisioningService.ContentToolSupportsWrite(Ok("usage: adb shell content read --uri <URI>")));
        Assert.False(ProvisioningService.ContentToolSupportsWrite(new(1, "usage: content write --uri <URI>", "")));
    }

    [Fact]
    public void HomeMatchesComparesExpandedComponents()
    {
        const string resolved = "priority=0 preferredOrder=0 match=0x108000 specificIndex=-1 isDefault=true\nnet.vallevio.poc/net.vallevio.poc.PocActivity\n";
        Assert.True(ProvisioningService.HomeMatches(resolved, "net.vallevio.poc/.PocActivity"));
        Assert.False(ProvisioningService.HomeMatches(resolved, "com.android.launcher3/.Launcher"));
    }
}
