/*
 * A two-state switch whose look follows IsOn. Apply runs on every change of IsOn and on Loaded. It
 * colours the track and moves the knob to one end. A click flips IsOn, and the change callback
 * then redraws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VpnApp.Controls;

/// <summary>44×26 pill toggle with teal-on / line-off tones. Two-way IsOn binding.</summary>
public partial class Toggle : UserControl
{
    /// <summary>
    /// BindsTwoWayByDefault lets the flip in Root_Click reach a bound source without the binding
    /// stating Mode=TwoWay.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.Register(nameof(IsOn), typeof(bool), typeof(Toggle),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsOnChanged));

    public bool IsOn
    {
        get => (bool)GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public Toggle()
    {
        InitializeComponent();
        // The callback does not run for the default false, so Loaded draws the off state.
        Loaded += (_, _) => Apply();
    }

    private static void OnIsOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as Toggle)?.Apply();

    private Brush FindBrush(string key) =>
        (TryFindResource(key) ?? Application.Current?.TryFindResource(key)) as Brush ?? Brushes.Transparent;

    private void Apply()
    {
        var teal = FindBrush("TealBrush");
        var line = FindBrush("LineBrush");

        if (IsOn)
        {
            Track.Background = teal;
            Knob.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            // The 2-pixel margin on the outer side keeps the knob off the track's edge; the off
            // branch mirrors it on the left.
            Knob.Margin = new Thickness(0, 0, 2, 0);
        }
        else
        {
            Track.Background = line;
            Knob.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Knob.Margin = new Thickness(2, 0, 0, 0);
        }
    }

    private void Root_Click(object sender, MouseButtonEventArgs e)
    {
        // Setting the property runs OnIsOnChanged, and through it Apply, so no separate redraw is
        // needed here.
        IsOn = !IsOn;
    }
}
