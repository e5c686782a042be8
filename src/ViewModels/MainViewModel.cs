/*
 * Drives the UI of a VPN client by holding login, server list, connection and settings state as
 * bindable properties and routing commands into async flows. Login loads the servers into Servers
 * and mirrors them into FilteredServers, then probes each server's ping. ConnectAsync asks the API
 * for tunnel parameters, brings the tunnel up on a worker thread, checks that traffic flows by
 * fetching the public IP, and then starts the stats and ping timers. DisconnectAsync undoes these
 * steps. Timer callbacks run on thread-pool threads and write properties through the dispatcher,
 * and the ConnectionState string drives every derived text and command gate.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using VpnApp.Services;

namespace VpnApp.ViewModels;

public class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Passed to KillSwitchService.Activate together with the tunnel host and port.
    /// </summary>
    private const string TunnelAdapterName = "VpnApp";

    private readonly VpnApiClient _api = new();
    private readonly TunnelService _tunnel = new();
    private readonly KeyService _keys = new();
    private readonly AppSettings _settings;
    /// <summary>
    /// Both timers exist only while connected: ConnectAsync creates them and the Stop methods
    /// dispose them and reset them to null.
    /// </summary>
    private System.Timers.Timer? _statsTimer;
    private System.Timers.Timer? _pingRefreshTimer;
    /// <summary>
    /// Set once the tunnel is up and cleared on disconnect or failed verification. The KillSwitch
    /// setter and RefreshPublicIpAsync treat a non-null value as "tunnel active".
    /// </summary>
    private string? _activeVpnHost;
    private int _activeVpnPort;
    /// <summary>
    /// UTC start of the current connection, read by the stats timer to build ConnectedTime.
    /// </summary>
    private DateTime _connectedSince;
    /// <summary>
    /// View names assigned in this class are "Login", "Connection", "Servers", "Settings" and
    /// "Account".
    /// </summary>
    private string _currentView = "Login";
    public string CurrentView
    {
        get => _currentView;
        set => SetField(ref _currentView, value);
    }

    private string _username = "";
    public string Username
    {
        get => _username;
        set => SetField(ref _username, value);
    }

    private string _password = "";
    public string Password
    {
        get => _password;
        set => SetField(ref _password, value);
    }

    private string? _loginError;
    public string? LoginError
    {
        get => _loginError;
        set => SetField(ref _loginError, value);
    }

    private bool _isLoggingIn;
    public bool IsLoggingIn
    {
        get => _isLoggingIn;
        set => SetField(ref _isLoggingIn, value);
    }

    private bool _keepSignedIn = true;
    public bool KeepSignedIn
    {
        get => _keepSignedIn;
        set => SetField(ref _keepSignedIn, value);
    }

    /// <summary>
    /// Servers holds one item per server from the last login. FilteredServers is the subset that
    /// ApplyServerFilter rebuilds, so it must be rerun whenever Servers changes.
    /// </summary>
    public ObservableCollection<ServerListItem> Servers { get; } = new();
    public ObservableCollection<ServerListItem> FilteredServers { get; } = new();

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetField(ref _searchText, value))
                ApplyServerFilter();
        }
    }

    /// <summary>
    /// Trims the query, and an empty result keeps every server. Otherwise it keeps items whose
    /// country, city or name contains the query, ignoring case. For example, "  ber " becomes "ber"
    /// and matches a city "Berlin". Items are added in Servers order.
    /// </summary>
    private void ApplyServerFilter()
    {
        var q = _searchText.Trim();
        FilteredServers.Clear();
        foreach (var item in Servers)
        {
            if (q.Length == 0
                || item.Country.Contains(q, StringComparison.OrdinalIgnoreCase)
                || item.City.Contains(q, StringComparison.OrdinalIgnoreCase)
                || item.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                FilteredServers.Add(item);
            }
        }
    }

    private ServerInfo? _selectedServer;
    public ServerInfo? SelectedServer
    {
        get => _selectedServer;
        set
        {
            // Raises the derived properties, then marks only the matching list item as selected. A
            // null value clears every mark.
            if (SetField(ref _selectedServer, value))
            {
                OnPropertyChanged(nameof(SelectedServerCountry));
                OnPropertyChanged(nameof(SelectedServerCity));
                OnPropertyChanged(nameof(SelectedServerFlag));
                OnPropertyChanged(nameof(SelectedListItem));
                foreach (var item in Servers)
                    item.IsSelected = item.Id == value?.Id;
            }
        }
    }

    /// <summary>
    /// Maps the ServerInfo selection back to its list item for binding. The setter ignores null and
    /// the current id, so a binding that writes the value back does not loop. It routes real
    /// changes through SelectServerCommand so the disconnect and reconnect logic applies.
    /// </summary>
    public ServerListItem? SelectedListItem
    {
        get => _selectedServer is null ? null : Servers.FirstOrDefault(s => s.Id == _selectedServer.Id);
        set
        {
            if (value is null || value.Id == _selectedServer?.Id)
                return;
            SelectServerCommand.Execute(value);
        }
    }

    /// <summary>
    /// Falls back to the server name, then to a dash, when there is no country.
    /// </summary>
    public string SelectedServerCountry => _selectedServer?.Country ?? _selectedServer?.Name ?? "—";
    public string SelectedServerCity => _selectedServer?.City ?? "";
    public string SelectedServerFlag => _selectedServer?.FlagEmoji ?? "";

    /// <summary>
    /// Compared as literal strings across the class ("Disconnected", "Connecting...", "Connected",
    /// "Disconnecting..."), so a changed spelling silently falls to the default arms below.
    /// </summary>
    private string _connectionState = "Disconnected";
    public string ConnectionState
    {
        get => _connectionState;
        set
        {
            if (SetField(ref _connectionState, value))
            {
                OnPropertyChanged(nameof(ConnectionTitle));
                OnPropertyChanged(nameof(ConnectionSubtitle));
                OnPropertyChanged(nameof(IsProtected));
            }
        }
    }

    public string ConnectionTitle => _connectionState switch
    {
        "Connected" => "Your connection is private",
        "Connecting..." => "Securing your connection…",
        "Disconnecting..." => "Closing your tunnel…",
        _ => "You are not protected",
    };

    public string ConnectionSubtitle => _connectionState switch
    {
        "Connected" => "Traffic is encrypted and routed through VPNPro.",
        "Connecting..." => "Negotiating an encrypted tunnel with the server.",
        "Disconnecting..." => "Removing routes and tearing down the tunnel.",
        _ => "Start a secure tunnel to encrypt your network traffic.",
    };

    public bool IsProtected => _connectionState == "Connected";

    /// <summary>
    /// Read by ConnectCommand's CanExecute so a second connect cannot start while one runs.
    /// </summary>
    private bool _isConnecting;
    public bool IsConnecting
    {
        get => _isConnecting;
        set => SetField(ref _isConnecting, value);
    }

    private string? _connectionError;
    public string? ConnectionError
    {
        get => _connectionError;
        set => SetField(ref _connectionError, value);
    }

    private string _rxDisplay = "0 B";
    public string RxDisplay
    {
        get => _rxDisplay;
        set => SetField(ref _rxDisplay, value);
    }

    private string _txDisplay = "0 B";
    public string TxDisplay
    {
        get => _txDisplay;
        set => SetField(ref _txDisplay, value);
    }

    private string _connectedTime = "00:00:00";
    public string ConnectedTime
    {
        get => _connectedTime;
        set => SetField(ref _connectedTime, value);
    }

    private string _localIp = "—";
    public string LocalIp
    {
        get => _localIp;
        set => SetField(ref _localIp, value);
    }

    private string _publicIp = "—";
    public string PublicIp
    {
        get => _publicIp;
        set => SetField(ref _publicIp, value);
    }

    private string _pingDisplay = "—";
    public string PingDisplay
    {
        get => _pingDisplay;
        set => SetField(ref _pingDisplay, value);
    }

    public string AppVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is not null ? $"{v.Major}.{v.Minor}.{v.Build}" : "—";
        }
    }

    private bool _killSwitch;
    public bool KillSwitch
    {
        get => _killSwitch;
        set
        {
            // Persists the choice at once, but applies it to the firewall only while connected.
            // Otherwise ConnectAsync applies it on the next connect.
            if (SetField(ref _killSwitch, value))
            {
                _settings.KillSwitch = value;
                _settings.Save();
                if (IsProtected && _activeVpnHost is not null)
                {
                    if (value)
                        KillSwitchService.Activate(_activeVpnHost, _activeVpnPort, TunnelAdapterName);
                    else
                        KillSwitchService.Deactivate();
                }
            }
        }
    }

    private bool _autoConnect;
    public bool AutoConnect
    {
        get => _autoConnect;
        // Persisted on change and read by LoginAsync after a successful login.
        set { if (SetField(ref _autoConnect, value)) { _settings.AutoConnect = value; _settings.Save(); } }
    }

    private bool _launchAtStartup;
    public bool LaunchAtStartup
    {
        get => _launchAtStartup;
        set
        {
            // Changes the system startup entry before persisting the flag.
            if (SetField(ref _launchAtStartup, value))
            {
                if (value) StartupService.Enable();
                else StartupService.Disable();
                _settings.LaunchAtStartup = value;
                _settings.Save();
            }
        }
    }

    public ICommand LoginCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand LogoutCommand { get; }
    public ICommand SelectServerCommand { get; }
    public ICommand ChangeServerCommand { get; }
    public ICommand BackToConnectionCommand { get; }
    public ICommand GoSettingsCommand { get; }
    public ICommand GoAccountCommand { get; }
    public ICommand OpenIpInfoCommand { get; }

    public MainViewModel()
    {
        // Settings load first. Backing fields are assigned directly so the setters do not re-save
        // or call services. The startup flag comes from StartupService rather than the file and is
        // copied into the settings object without saving.
        _settings = AppSettings.Load();
        _killSwitch = _settings.KillSwitch;
        _autoConnect = _settings.AutoConnect;
        _launchAtStartup = StartupService.IsEnabled;
        _settings.LaunchAtStartup = _launchAtStartup;

        LoginCommand = new AsyncRelayCommand(async _ => await LoginAsync());
        // After each run, AsyncRelayCommand invalidates the requery so this gate is re-read once
        // IsConnecting is false.
        ConnectCommand = new AsyncRelayCommand(async _ => await ConnectAsync(), _ => !IsConnecting);
        DisconnectCommand = new AsyncRelayCommand(async _ => await DisconnectAsync());
        LogoutCommand = new RelayCommand(_ => Logout());
        // Accepts either a list item or a bare ServerInfo, and both branches apply the same switch
        // rules.
        SelectServerCommand = new AsyncRelayCommand(async server =>
        {
            if (server is ServerListItem item)
            {
                var newServer = item.Server;
                // Reselecting the current server is ignored unless disconnected. Switching while
                // connected disconnects from the old server before selecting the new one and
                // connecting to it, because DisconnectAsync and ConnectAsync read SelectedServer.
                if (newServer is null || newServer.Id == SelectedServer?.Id && ConnectionState != "Disconnected")
                    return;
                var wasConnected = ConnectionState == "Connected";
                if (wasConnected)
                    await DisconnectAsync();
                SelectedServer = newServer;
                if (wasConnected)
                    await ConnectAsync();
            }
            else if (server is ServerInfo newServer)
            {
                if (newServer.Id == SelectedServer?.Id && ConnectionState != "Disconnected")
                    return;

                var wasConnected = ConnectionState == "Connected";
                if (wasConnected)
                    await DisconnectAsync();
                SelectedServer = newServer;
                if (wasConnected)
                    await ConnectAsync();
            }
        });
        // Enabled only while disconnected. The choice of server while connected goes through
        // SelectServerCommand instead.
        ChangeServerCommand = new RelayCommand(_ => CurrentView = "Servers", _ => ConnectionState == "Disconnected");
        BackToConnectionCommand = new RelayCommand(_ => CurrentView = "Connection");
        GoSettingsCommand = new RelayCommand(_ => CurrentView = "Settings");
        GoAccountCommand = new RelayCommand(_ => CurrentView = "Account");
        OpenIpInfoCommand = new RelayCommand(_ =>
        {
            // Opens the page in the default browser through the shell, and any launch failure is
            // ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://ifconfig.co", UseShellExecute = true }); } catch { }
        });

        // A key setup failure is swallowed here and only surfaces later when ConnectAsync reads
        // the keys.
        try { _keys.Initialize(); } catch (Exception) { }

        // Fetch actual public IP at startup
        _ = RefreshPublicIpAsync();
    }

    /// <summary>
    /// Clears the error and sets the busy flag. On success it replaces Servers, rebuilds the
    /// filter, selects the first server and switches to the connection view. Ping probing and
    /// auto-connect are started without awaiting, and each handles its own failures. Any exception
    /// from the API becomes LoginError, and the finally block always clears the busy flag.
    /// </summary>
    private async Task LoginAsync()
    {
        LoginError = null;
        IsLoggingIn = true;
        try
        {
            if (!await _api.LoginAsync(Username, Password))
            {
                LoginError = "Invalid email or password";
                return;
            }

            var servers = await _api.GetServersAsync();
            Servers.Clear();
            foreach (var s in servers) Servers.Add(new ServerListItem(s));
            ApplyServerFilter();
            // Null for an empty list, in which case ConnectAsync returns at once.
            SelectedServer = servers.FirstOrDefault();
            CurrentView = "Connection";
            _ = ProbeAllServerPingsAsync();
            if (AutoConnect)
                _ = ConnectAsync();
        }
        catch (Exception ex)
        {
            LoginError = "Connection error: " + ex.Message;
        }
        finally
        {
            IsLoggingIn = false;
        }
    }

    /// <summary>
    /// DisconnectAsync is not awaited, but it reads the server id before its first await, so it
    /// still sees the server cleared on the following lines.
    /// </summary>
    private void Logout()
    {
        if (IsProtected)
            _ = DisconnectAsync();
        Servers.Clear();
        SelectedServer = null;
        Password = "";
        LoginError = null;
        CurrentView = "Login";
    }

    /// <summary>
    /// Snapshots Servers so that clearing the list mid-probe does not break enumeration. All probes
    /// run concurrently, and each result is written on the UI thread as it arrives.
    /// </summary>
    private async Task ProbeAllServerPingsAsync()
    {
        var items = Servers.ToList();
        var probes = items.Select(async item =>
        {
            var ms = await PingProbe.ProbeEndpointAsync(item.ServerEndpoint, 1500);
            Application.Current?.Dispatcher.Invoke(() => item.Ping = ms);
        });
        try { await Task.WhenAll(probes); } catch { }
    }

    /// <summary>
    /// The state moves to "Connecting..." before any await. Any exception before "Connected", such
    /// as an API failure, a bad endpoint or bad key data, lands in the catch below and leaves the
    /// state "Disconnected" with the message shown.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (SelectedServer is null) return;
        IsConnecting = true;
        ConnectionState = "Connecting...";
        ConnectionError = null;

        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            TunnelService.Log("=== ConnectAsync start ===");

            var response = await _api.ConnectAsync(_keys.PublicKeyBase64, SelectedServer.Id);
            TunnelService.Log($"  API call done: {sw.ElapsedMilliseconds}ms");

            // Parse IP:port
            var endpointStr = response.ServerEndpoint;
            System.Net.IPEndPoint endpoint;
            // When TryParse fails, the string is split at its last colon: the left side is parsed
            // as the address and the right side as the port. A string without a colon or with a
            // bad number throws into the catch.
            if (!System.Net.IPEndPoint.TryParse(endpointStr, out endpoint!))
            {
                var lastColon = endpointStr.LastIndexOf(':');
                var ip = System.Net.IPAddress.Parse(endpointStr[..lastColon]);
                endpoint = new System.Net.IPEndPoint(ip, int.Parse(endpointStr[(lastColon + 1)..]));
            }

            // Tunnel setup runs on the thread pool so the UI stays responsive. A server key that
            // is not valid base64 throws from Convert.FromBase64String.
            await Task.Run(() =>
            {
                _tunnel.Connect(
                    _keys.PrivateKey,
                    _keys.PublicKey,
                    Convert.FromBase64String(response.ServerPublicKey),
                    endpoint,
                    response.AssignedIp,
                    response.Dns);
            });

            LocalIp = response.AssignedIp.Split('/')[0];
            _activeVpnHost = endpoint.Address.ToString();
            _activeVpnPort = endpoint.Port;

            TunnelService.Log("  Verifying tunnel via 4.ifconfig.co...");
            // A null result means no reply came through the tunnel after all retries, so the
            // tunnel is torn down and the active host is cleared before returning.
            var verifiedIp = await VerifyTunnelAsync();
            if (verifiedIp is null)
            {
                TunnelService.Log("  Verification FAILED — tearing tunnel down.");
                try { await Task.Run(() => _tunnel.Disconnect()); } catch { }
                _activeVpnHost = null;
                _activeVpnPort = 0;
                ConnectionState = "Disconnected";
                ConnectionError = "Tunnel up but traffic isn't flowing — disconnected.";
                return;
            }
            PublicIp = verifiedIp;
            TunnelService.Log($"  Verified: public IP = {verifiedIp}, total: {sw.ElapsedMilliseconds}ms");

            // Shows the last probe result for this server, or a dash if it was never probed.
            var selectedItem = Servers.FirstOrDefault(s => s.Id == SelectedServer.Id);
            var pingMs = selectedItem?.Ping;
            PingDisplay = pingMs is null ? "—" : $"{pingMs} ms";
            ConnectionState = "Connected";
            _connectedSince = DateTime.UtcNow;

            // A kill switch failure is only logged, and the connection stays up.
            if (KillSwitch)
            {
                try { KillSwitchService.Activate(_activeVpnHost, _activeVpnPort, TunnelAdapterName); }
                catch (Exception ksEx) { TunnelService.Log("  KillSwitch activate failed: " + ksEx.Message); }
            }
            // Timers start only after "Connected", so the Stop methods have nothing to stop after
            // a failed connect.
            StartStatsPolling();
            StartPingRefresh();
        }
        catch (Exception ex)
        {
            ConnectionState = "Disconnected";
            ConnectionError = ex.Message;
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// Removes the kill switch first, then the tunnel, then notifies the API. Every failure is
    /// swallowed so the UI always returns to "Disconnected" with reset counters. The active host is
    /// cleared before RefreshPublicIpAsync so that its result is shown.
    /// </summary>
    private async Task DisconnectAsync()
    {
        ConnectionState = "Disconnecting...";
        var serverId = SelectedServer?.Id ?? "";
        try { KillSwitchService.Deactivate(); } catch { }
        try
        {
            await Task.Run(() => _tunnel.Disconnect());
            await _api.DisconnectAsync(_keys.PublicKeyBase64, serverId);
        }
        catch { }

        StopStatsPolling();
        StopPingRefresh();
        ConnectionState = "Disconnected";
        RxDisplay = "0 B";
        TxDisplay = "0 B";
        ConnectedTime = "00:00:00";
        LocalIp = "—";
        PingDisplay = "—";
        _activeVpnHost = null;
        _activeVpnPort = 0;
        PublicIp = "—";
        _ = RefreshPublicIpAsync();
    }

    /// <summary>
    /// Looks up the direct public IP with a 5 s timeout. The result is written only if no tunnel is
    /// active when the dispatcher runs it, so a late reply cannot overwrite the verified tunnel IP.
    /// Errors leave PublicIp unchanged.
    /// </summary>
    private async Task RefreshPublicIpAsync()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("curl/8.0");
            var result = await http.GetStringAsync("https://4.ifconfig.co/ip");
            var ip = (result ?? "").Trim();
            if (!string.IsNullOrEmpty(ip))
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (_activeVpnHost is null) PublicIp = ip;
                });
        }
        catch { }
    }

    /// <summary>
    /// Tries up to 5 times with a 3 s timeout each and a 500 ms pause after each miss. In the worst
    /// case that is about 5 × 3.5 s = 17.5 s before returning null. The first non-empty trimmed
    /// reply is returned as is.
    /// </summary>
    private static async Task<string?> VerifyTunnelAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("curl/8.0");

        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                var result = await http.GetStringAsync("https://4.ifconfig.co/ip");
                var ip = (result ?? "").Trim();
                if (!string.IsNullOrEmpty(ip)) return ip;
            }
            catch { }

            await Task.Delay(500);
        }
        return null;
    }

    private void StartStatsPolling()
    {
        // Ticks every second on a thread-pool thread, reads the tunnel counters (tx first, then
        // rx) and updates the texts on the UI thread. Errors are ignored, so a failed read just
        // skips that tick.
        _statsTimer = new System.Timers.Timer(1000);
        _statsTimer.Elapsed += (_, _) =>
        {
            try
            {
                var (tx, rx) = _tunnel.GetStatistics();
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    RxDisplay = FormatBytes(rx);
                    TxDisplay = FormatBytes(tx);
                    var elapsed = DateTime.UtcNow - _connectedSince;
                    // Total hours, so a connection past 24 h keeps counting up.
                    ConnectedTime = $"{(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
                });
            }
            catch { }
        };
        _statsTimer.Start();
    }

    /// <summary>
    /// Does nothing when no timer exists. Resetting to null lets StartStatsPolling create a fresh
    /// timer on the next connect.
    /// </summary>
    private void StopStatsPolling()
    {
        _statsTimer?.Stop();
        _statsTimer?.Dispose();
        _statsTimer = null;
    }

    private void StartPingRefresh()
    {
        _pingRefreshTimer = new System.Timers.Timer(10000);
        // Async void handler, so every failure is caught here, as in the stats handler. The
        // endpoint is re-read on each tick, every 10 s.
        _pingRefreshTimer.Elapsed += async (_, _) =>
        {
            try
            {
                // Read once, as Logout may clear SelectedServer while the probe is awaited.
                var server = SelectedServer;
                if (server is null) return;
                var ms = await PingProbe.ProbeEndpointAsync(server.ServerEndpoint, 1500);
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    PingDisplay = ms.HasValue ? $"{ms.Value} ms" : "—";
                    var item = Servers.FirstOrDefault(s => s.Id == server.Id);
                    if (item is not null) item.Ping = ms;
                });
            }
            catch { }
        };
        _pingRefreshTimer.Start();
    }

    /// <summary>
    /// Same pattern as StopStatsPolling, for the 10 s ping timer.
    /// </summary>
    private void StopPingRefresh()
    {
        _pingRefreshTimer?.Stop();
        _pingRefreshTimer?.Dispose();
        _pingRefreshTimer = null;
    }

    /// <summary>
    /// Uses 1024-based units with the invariant culture, so the decimal mark is always a dot. For
    /// example, 1536 gives "1.5 KB" and 3221225472 gives "3.00 GB".
    /// </summary>
    private static string FormatBytes(ulong bytes)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => string.Create(ci, $"{bytes / 1024.0:F1} KB"),
            < 1024UL * 1024 * 1024 => string.Create(ci, $"{bytes / (1024.0 * 1024):F1} MB"),
            _ => string.Create(ci, $"{bytes / (1024.0 * 1024 * 1024):F2} GB")
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns false without raising anything when the value is equal. Setters use the result to
    /// raise dependent properties or run side effects only on a real change.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}

/// <summary>
/// Synchronous command. With no canExecute delegate it is always enabled, and CanExecuteChanged is
/// forwarded to CommandManager.RequerySuggested so WPF re-checks it on input.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    { _execute = execute; _canExecute = canExecute; }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>
/// Execute is async void, so exceptions from the delegate are swallowed here rather than crashing
/// the dispatcher. The finally block forces a requery so gates such as !IsConnecting are re-read
/// after the task ends.
/// </summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    { _execute = execute; _canExecute = canExecute; }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public async void Execute(object? parameter)
    {
        try { await _execute(parameter); }
        catch (Exception) { }
        finally { CommandManager.InvalidateRequerySuggested(); }
    }
}
