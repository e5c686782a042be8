/*
 * Turns PingMs into a text label and fills for three bars. Both a change to PingMs and the Loaded
 * event run Apply, which picks a brush set by threshold.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VpnApp.Controls;

/// <summary>Compact bars + numeric ping with color thresholds (&lt;60 ok, &lt;150 warn, else danger).</summary>
public partial class PingBadge : UserControl
{
    public static readonly DependencyProperty PingMsProperty =
        DependencyProperty.Register(nameof(PingMs), typeof(int), typeof(PingBadge),
            new PropertyMetadata(0, OnPingChanged));

    public int PingMs
    {
        get => (int)GetValue(PingMsProperty);
        set => SetValue(PingMsProperty, value);
    }

    public PingBadge()
    {
        InitializeComponent();
        Loaded += (_, _) => Apply();
    }

    private static void OnPingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as PingBadge)?.Apply();

    /// <summary>
    /// A missing key or a non-Brush resource becomes Transparent instead of null.
    /// </summary>
    private Brush FindBrush(string key) =>
        (TryFindResource(key) ?? Application.Current?.TryFindResource(key)) as Brush ?? Brushes.Transparent;

    private void Apply()
    {
        var ok = FindBrush("OkBrush");
        var warn = FindBrush("WarnBrush");
        var danger = FindBrush("DangerBrush");
        var faint = FindBrush("MutedSoftBrush");

        var ping = PingMs;
        // Zero or a negative value counts as no reading: a dash is shown and all bars are faint.
        if (ping <= 0)
        {
            PingText.Text = "—";
            Bar1.Fill = Bar2.Fill = Bar3.Fill = faint;
            return;
        }

        PingText.Text = $"{ping}ms";
        // The comparisons are strict. For example, 45 gives three ok bars, 60 or 120 give two warn
        // bars and one faint, and 150 or more gives a single danger bar.
        if (ping < 60)
        {
            Bar1.Fill = Bar2.Fill = Bar3.Fill = ok;
        }
        else if (ping < 150)
        {
            Bar1.Fill = warn;
            Bar2.Fill = warn;
            Bar3.Fill = faint;
        }
        else
        {
            Bar1.Fill = danger;
            Bar2.Fill = faint;
            Bar3.Fill = faint;
        }
    }
}
