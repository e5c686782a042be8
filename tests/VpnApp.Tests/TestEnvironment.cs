using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VpnApp.Tests;

/// <summary>
/// Gives the tests their own app data folder (AppSettings.DataFolder) and puts the netsh
/// stand-in first on PATH, recording its calls.
/// </summary>
internal static class TestEnvironment
{
    private static readonly string Root = Directory.CreateTempSubdirectory("vpnapp-tests-").FullName;
    private static readonly string NetshLog = Path.Combine(Root, "netsh.log");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        Environment.SetEnvironmentVariable("NETSH_LOG", NetshLog);
        Environment.SetEnvironmentVariable("PATH",
            AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>The netsh calls made since the last take, one line each.</summary>
    public static string[] TakeNetshCalls()
    {
        if (!File.Exists(NetshLog))
            return [];
        var calls = File.ReadAllLines(NetshLog);
        File.Delete(NetshLog);
        return calls;
    }
}
