using CynoTro.Net;
using Xunit;

namespace CynoTro.Tests;

/// <summary>The clipboard history and the device list: static stores, so one class.</summary>
public sealed class StoreTests
{
    /// <summary>
    /// The stores are static and xUnit builds one instance per test, so each test starts from empty
    /// stores and the default limit.
    /// </summary>
    public StoreTests()
    {
        foreach (var entry in ClipHistory.All()) ClipHistory.Remove(entry.Text);
        ClipHistory.MaxRecent = 20;
        foreach (var (device, _) in DeviceRegistry.All()) DeviceRegistry.Forget(device.Id);
    }

    [Fact]
    public void ClipHistoryRefreshesRepeatsAndKeepsPinsOnClear()
    {
        ClipHistory.Add("one", "phone");
        ClipHistory.Add("two", "phone");
        // The padded repeat still counts as "one", so it moves to the front with the newer source
        // instead of being added twice.
        ClipHistory.Add(" one ", "pc");
        Assert.Equal([("one", "pc"), ("two", "phone")], ClipHistory.All().Select(c => (c.Text, c.Source)));

        ClipHistory.SetPinned("two", true);
        ClipHistory.ClearUnpinned();
        Assert.Equal(["two"], ClipHistory.All().Select(c => c.Text));
    }

    [Fact]
    public void ClipHistoryKeepsTheNewestUnpinnedAndExpiresOldOnes()
    {
        ClipHistory.Add("pinned", "pc");
        ClipHistory.SetPinned("pinned", true);
        ClipHistory.MaxRecent = 10;
        for (var i = 0; i < 12; i++) ClipHistory.Add("c" + i, "phone");
        // Twelve adds against a limit of ten drop c0 and c1. The pin counts against neither and
        // stays listed first.
        Assert.Equal(["pinned", .. Enumerable.Range(2, 10).Reverse().Select(i => "c" + i)], ClipHistory.All().Select(c => c.Text));

        var dayAgo = DateTime.UtcNow - ClipHistory.UnpinnedTtl - TimeSpan.FromMinutes(1);
        // Both entries are aged past the TTL, but only c11 expires because pins never do.
        foreach (var entry in ClipHistory.All().Where(c => c.Text is "pinned" or "c11")) entry.AtUtc = dayAgo;
        Assert.Equal(["pinned", .. Enumerable.Range(2, 9).Reverse().Select(i => "c" + i)], ClipHistory.All().Select(c => c.Text));
    }

    [Fact]
    public void DeviceRegistryTracksOnlineStateAndKeepsTheNewest()
    {
        DeviceRegistry.Seen("w1", "Pixel", "wifi", "1.2");
        DeviceRegistry.Seen("i1", "", "internet");
        Assert.Equal([("i1", true), ("w1", true)], DeviceRegistry.All().Select(d => (d.Device.Id, d.Online)).Order());

        DeviceRegistry.Gone("w1");
        DeviceRegistry.All().Single(d => d.Device.Id == "i1").Device.LastSeenUtc -= DeviceRegistry.OnlineWindow;
        Assert.All(DeviceRegistry.All(), d => Assert.False(d.Online));

        DeviceRegistry.Forget("w1");
        Assert.Equal(["i1"], DeviceRegistry.All().Select(d => d.Device.Id));

        for (var i = 0; i < 30; i++) DeviceRegistry.Seen("d" + i, "phone " + i, "wifi");
        // With a cap of 25, thirty sightings evict i1 and d0 to d4 as the oldest.
        Assert.Equal(Enumerable.Range(5, 25).Select(i => "d" + i).Order(), DeviceRegistry.All().Select(d => d.Device.Id).Order());
    }

}

public sealed class ProtocolTests
{
    [Fact]
    public void CompatRefusesOldPhonesAndNewerDemands()
    {
        Assert.Null(Compat.Check(3, 0));
        Assert.Equal("phone_too_old", Compat.Check(2, 0));
        Assert.Equal("agent_too_old", Compat.Check(4, Compat.AgentProtocol + 1));

        Environment.SetEnvironmentVariable("NORSABEX_COMPAT_MIN_PHONE", "4");
        // The variable is cleared in finally so other tests keep the default minimum.
        try { Assert.Equal("phone_too_old", Compat.Check(3, 0)); }
        finally { Environment.SetEnvironmentVariable("NORSABEX_COMPAT_MIN_PHONE", null); }
    }

    [Fact]
    public void RelayFramesOpenOnlyUntouchedAndUnderTheirSecret()
    {
        var secret = RelayCrypto.NewSecret();
        var pc = new RelayCrypto(secret);
        var phone = new RelayCrypto(RelayCrypto.FromB64Url(RelayCrypto.B64Url(secret))!);
        var frame = pc.Encrypt("""{"t":"scan"}""");
        Assert.Equal("""{"t":"scan"}""", phone.Decrypt(frame));

        frame[20] ^= 1;
        Assert.Null(phone.Decrypt(frame));
        Assert.Null(new RelayCrypto(RelayCrypto.NewSecret()).Decrypt(pc.Encrypt("{}")));
    }
}
