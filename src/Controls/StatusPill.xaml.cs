/*
 * Draws a status pill from the same connection-state strings that ConnectButton uses. A change to
 * State, or the Loaded event, runs Apply, which sets the pill, dot, glow and label for that state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VpnApp.Controls;

/// <summary>Rounded-full pill with status dot + text, driven by the connection state string.</summary>
public partial class StatusPill : UserControl
{
    /// <summary>
    /// The default "Disconnected" goes to the default branch and shows "Not protected".
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(string), typeof(StatusPill),
            new PropertyMetadata("Disconnected", OnStateChanged));

    public string State
    {
        get => (string)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public StatusPill()
    {
        InitializeComponent();
        // The callback does not fire for the default value, so this Loaded call draws the initial
        // look.
        Loaded += (_, _) => Apply();
    }

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as StatusPill)?.Apply();
    }

    private Brush FindBrush(string key) =>
        (TryFindResource(key) ?? Application.Current?.TryFindResource(key)) as Brush ?? Brushes.Transparent;

    private void Apply()
    {
        var teal = FindBrush("TealBrush");
        var tealDeep = FindBrush("TealDeepBrush");
        var tealFaint = FindBrush("TealFaintBrush");
        var muted = FindBrush("MutedBrush");
        var line = FindBrush("LineBrush");
        // White is fixed rather than looked up, so the idle pill's fill does not follow the theme
        // resources.
        var white = Brushes.White;

        // Connected and Connecting share the faint teal pill, teal dot and deep teal text; they
        // differ only in the glow and the wording. Disconnecting and the default share the white,
        // line-bordered, muted look and differ only in the text. The strings must match exactly,
        // with three ASCII dots.
        switch (State)
        {
            case "Connected":
                Pill.Background = tealFaint;
                Pill.BorderBrush = tealFaint;
                Dot.Fill = teal;
                // The glow is made visible only here; every other branch collapses it, so leaving
                // Connected always removes it.
                Glow.Visibility = Visibility.Visible;
                Label.Foreground = tealDeep;
                Label.Text = "Protected";
                break;
            case "Connecting...":
                Pill.Background = tealFaint;
                Pill.BorderBrush = tealFaint;
                Dot.Fill = teal;
                Glow.Visibility = Visibility.Collapsed;
                Label.Foreground = tealDeep;
                Label.Text = "Connecting";
                break;
            case "Disconnecting...":
                Pill.Background = white;
                Pill.BorderBrush = line;
                Dot.Fill = muted;
                Glow.Visibility = Visibility.Collapsed;
                Label.Foreground = muted;
                Label.Text = "Disconnecting";
                break;
            default:
                Pill.Background = white;
                Pill.BorderBrush = line;
                Dot.Fill = muted;
                Glow.Visibility = Visibility.Collapsed;
                Label.Foreground = muted;
                Label.Text = "Not protected";
                break;
        }
    }
}
