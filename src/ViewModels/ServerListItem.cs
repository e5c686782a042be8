using System.ComponentModel;
using System.Runtime.CompilerServices;
using VpnApp.Services;

namespace VpnApp.ViewModels;

/// <summary>
/// A row of the server list: the server, whether it is the selected one, and its last ping.
/// </summary>
public class ServerListItem : INotifyPropertyChanged
{
    public ServerListItem(ServerInfo server) => Server = server;

    public ServerInfo Server { get; }
    public string Id => Server.Id;
    public string Name => Server.Name;
    /// <summary>
    /// A missing country or city shows as an empty string, never null. The relay server in the API
    /// tests depends on this.
    /// </summary>
    public string Country => Server.Country ?? "";
    public string City => Server.City ?? "";
    public string ServerEndpoint => Server.ServerEndpoint;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // PropertyChanged fires only when the value actually changes, so setting the same value
        // again causes no UI refresh.
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }

    private int? _ping;
    public int? Ping
    {
        get => _ping;
        set { if (_ping != value) { _ping = value; OnPropertyChanged(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
