/*
 * Shows an emoji inside a circle whose diameter is Size. A change to either property, or the
 * Loaded event, runs Apply, which resizes Root, rebuilds the clip and scales the text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VpnApp.Controls;

/// <summary>40×40 circular flag showing an emoji; size is adjustable.</summary>
public partial class Flag : UserControl
{
    public static readonly DependencyProperty EmojiProperty =
        DependencyProperty.Register(nameof(Emoji), typeof(string), typeof(Flag),
            new PropertyMetadata("", OnEmojiChanged));
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(Flag),
            new PropertyMetadata(40.0, OnSizeChanged));

    public string Emoji
    {
        get => (string)GetValue(EmojiProperty);
        set => SetValue(EmojiProperty, value);
    }
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public Flag()
    {
        InitializeComponent();
        // Callbacks skip default values, so this Loaded call is what draws the default 40 size
        // with empty text.
        Loaded += (_, _) => Apply();
    }

    private static void OnEmojiChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as Flag)?.Apply();
    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as Flag)?.Apply();

    private void Apply()
    {
        // The circular clip follows the size, centred in Root.
        Root.Width = Size;
        Root.Height = Size;
        // For example, Size 40 gives a centre at (20,20) and radii of 20, a circle touching all
        // four edges.
        Root.Clip = new EllipseGeometry(new Point(Size / 2, Size / 2), Size / 2, Size / 2);
        // At 40 the font size is 22, which leaves a margin inside the circle.
        EmojiText.FontSize = Size * 0.55;
        EmojiText.Text = Emoji;
    }
}
