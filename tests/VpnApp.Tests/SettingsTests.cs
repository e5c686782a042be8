/*
 * Round-trips the settings through the test data folder and checks the defaults for a missing file
 * and for one that is not JSON. It also checks, from the netsh log, which netsh calls the kill
 * switch makes.
 */
using VpnApp.Services;
using Xunit;

namespace VpnApp.Tests;

/// <summary>AppSettings and KillSwitchService, the services behind the Settings screen's toggles.</summary>
public class SettingsTests
{
    private static string SettingsFile => Path.Combine(AppSettings.DataFolder, "settings.json");

    [Fact]
    public void SettingsAreSavedAndLoadedBack()
    {
        new AppSettings { KillSwitch = true, AutoConnect = true, LaunchAtStartup = true, ApiBaseUrl = "http://127.0.0.1:9/" }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal((true, true, true, "http://127.0.0.1:9/"),
            (loaded.KillSwitch, loaded.AutoConnect, loaded.LaunchAtStartup, loaded.ApiBaseUrl));
    }

    [Fact]
    public void MissingOrBrokenFileGivesTheDefaults()
    {
        // Deleting a file that is not there does not throw, and Load then catches the failed read.
        File.Delete(SettingsFile);
        var missing = AppSettings.Load();
        File.WriteAllText(SettingsFile, "{ not json");
        var broken = AppSettings.Load();

        foreach (var settings in new[] { missing, broken })
        {
            Assert.False(settings.KillSwitch || settings.AutoConnect || settings.LaunchAtStartup);
            Assert.Equal("http://127.0.0.1:5080/", settings.ApiBaseUrl);
        }
    }

    [Fact]
    public void KillSwitchAllowsOnlyTheTunnelAndIsLiftedOnce()
    {
        // Clears calls left in the log by earlier tests, so only this test's calls are taken.
        TestEnvironment.TakeNetshCalls();

        KillSwitchService.Activate("127.0.0.1", 51820, "lo");
        var on = TestEnvironment.TakeNetshCalls();
        KillSwitchService.Deactivate();
        var off = TestEnvironment.TakeNetshCalls();
        KillSwitchService.Deactivate();

        Assert.Contains(on, c => c.Contains("action=allow protocol=UDP remoteip=127.0.0.1 remoteport=51820"));
        Assert.Contains(on, c => c.Contains("action=allow localip=127.0.0.1"));
        // The block policy comes last, so the allow rules exist before outbound traffic is
        // blocked.
        Assert.Equal("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound", on[^1]);
        Assert.Equal(["advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound",
            "advfirewall firewall delete rule name=VpnApp KillSwitch"], off);
        // The second Deactivate finds _active already false and runs no netsh.
        Assert.Empty(TestEnvironment.TakeNetshCalls());
    }

    [Fact]
    public void KillSwitchRefusesAnUnknownAdapter()
    {
        TestEnvironment.TakeNetshCalls();
        Assert.Throws<InvalidOperationException>(() => KillSwitchService.Activate("127.0.0.1", 51820, "no-such-adapter"));
        // Activate throws on the empty address list before it sets _active or calls netsh.
        Assert.Empty(TestEnvironment.TakeNetshCalls());
    }
}
