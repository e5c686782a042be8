using System.IO;
using System.Text.Json;

namespace VpnApp.Services;

/// <summary>
/// The user's settings, kept as settings.json in the app's data folder.
/// </summary>
public class AppSettings
{
    /// <summary>%AppData%\VpnApp, shared with the key pair and the log.</summary>
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VpnApp");

    private static string FilePath => Path.Combine(DataFolder, "settings.json");

    public bool KillSwitch { get; set; }
    public bool AutoConnect { get; set; }
    public bool LaunchAtStartup { get; set; }
    /// <summary>Base address of the VPN service's API; the default is the stand-in API server on this machine.</summary>
    public string ApiBaseUrl { get; set; } = "http://127.0.0.1:5080/";

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch (Exception) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
