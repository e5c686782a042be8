/*
 * Draws a circular connect control from the string State. Each change of State, and the Loaded
 * event, runs Apply. Apply looks up theme brushes, stops any running pulse, then sets the ring
 * opacity, icon stroke and label for that state. Only the "Connected" state starts the repeating
 * storyboard that grows and fades Pulse1. Clicks go to the MainViewModel in DataContext, and the
 * current State decides whether connect or disconnect runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VpnApp.ViewModels;

namespace VpnApp.Controls;

/// <summary>Big 168×168 circular connect button with state-driven glow + pulse.</summary>
public partial class ConnectButton : UserControl
{
    /// <summary>
    /// The default "Disconnected" falls to Apply's default branch, and it is also the only state in
    /// which a click tries to connect.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(string), typeof(ConnectButton),
            new PropertyMetadata("Disconnected", OnStateChanged));

    public string State
    {
        get => (string)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    private Storyboard? _pulseStoryboard;

    public ConnectButton()
    {
        InitializeComponent();
        // The property callback does not fire for the default value, so this Loaded call is what
        // draws the initial state.
        Loaded += (_, _) => Apply();
    }

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as ConnectButton)?.Apply();
    }

    /// <summary>
    /// Looks in this control's resource scope first, then the application's; a missing key or a
    /// non-Brush gives Transparent, so Apply never assigns null.
    /// </summary>
    private Brush FindBrush(string key) =>
        (TryFindResource(key) ?? Application.Current?.TryFindResource(key)) as Brush ?? Brushes.Transparent;

    private void Apply()
    {
        var teal = FindBrush("TealBrush");
        var tealDeep = FindBrush("TealDeepBrush");
        var ink = FindBrush("InkBrush");
        var muted = FindBrush("MutedBrush");

        // Stopping first means that leaving Connected ends the pulse, and that running Apply again
        // while Connected replaces the storyboard instead of starting a second one.
        StopPulse();

        switch (State)
        {
            case "Connected":
                AccentRing.Opacity = 1;
                PowerIcon.Stroke = tealDeep;
                Label.Text = "CONNECTED";
                Label.Foreground = tealDeep;
                StartPulse();
                break;
            // The match is exact, including the three ASCII dots, so any other string, null
            // included, gets the idle look.
            case "Connecting...":
                AccentRing.Opacity = 0.7;
                PowerIcon.Stroke = teal;
                Label.Text = "CONNECTING…";
                Label.Foreground = teal;
                break;
            case "Disconnecting...":
                AccentRing.Opacity = 0;
                PowerIcon.Stroke = muted;
                Label.Text = "DISCONNECTING…";
                Label.Foreground = muted;
                break;
            default:
                AccentRing.Opacity = 0;
                PowerIcon.Stroke = ink;
                Label.Text = "TAP TO CONNECT";
                Label.Foreground = ink;
                break;
        }
    }

    private void StartPulse()
    {
        _pulseStoryboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

        var target = Pulse1.RenderTransform as ScaleTransform;
        // Without a ScaleTransform on Pulse1, an empty storyboard is still begun, so StopPulse has
        // something to stop.
        if (target is null)
        {
            _pulseStoryboard.Begin();
            return;
        }

        // Scale goes from 1 to 1.35 over 2 seconds, slowing during the last half;
        // FillBehavior.Stop leaves no held value once the animation stops.
        var scaleXAnim = new DoubleAnimation(1, 1.35, TimeSpan.FromSeconds(2))
        {
            DecelerationRatio = 0.5,
            FillBehavior = FillBehavior.Stop
        };
        Storyboard.SetTarget(scaleXAnim, Pulse1);
        Storyboard.SetTargetProperty(scaleXAnim, new PropertyPath(
            "(UIElement.RenderTransform).(ScaleTransform.ScaleX)"));

        // The clone keeps the same timing, and only its path moves to ScaleY, so both axes grow
        // together.
        var scaleYAnim = scaleXAnim.Clone();
        Storyboard.SetTargetProperty(scaleYAnim, new PropertyPath(
            "(UIElement.RenderTransform).(ScaleTransform.ScaleY)"));

        // Opacity runs from 0.5 to 0 over the same 2 seconds, so the ring fades out as it expands.
        var opacityAnim = new DoubleAnimation(0.5, 0, TimeSpan.FromSeconds(2.0))
        {
            DecelerationRatio = 0.5,
            FillBehavior = FillBehavior.Stop
        };
        Storyboard.SetTarget(opacityAnim, Pulse1);
        Storyboard.SetTargetProperty(opacityAnim, new PropertyPath(UIElement.OpacityProperty));

        _pulseStoryboard.Children.Add(scaleXAnim);
        _pulseStoryboard.Children.Add(scaleYAnim);
        _pulseStoryboard.Children.Add(opacityAnim);
        _pulseStoryboard.Begin();
    }

    private void StopPulse()
    {
        _pulseStoryboard?.Stop();
        _pulseStoryboard = null;
        // The animations hold no value after stopping, so this local 0 is what hides the ring.
        Pulse1.Opacity = 0;
    }

    private void CoreBtn_Click(object sender, RoutedEventArgs e)
    {
        // Without a MainViewModel nothing happens. In the Connecting… and Disconnecting… states
        // neither branch matches, so clicks during a transition are ignored.
        if (DataContext is not MainViewModel vm) return;
        if (State == "Connected")
        {
            if (vm.DisconnectCommand.CanExecute(null)) vm.DisconnectCommand.Execute(null);
        }
        else if (State == "Disconnected")
        {
            if (vm.ConnectCommand.CanExecute(null)) vm.ConnectCommand.Execute(null);
        }
    }
}
