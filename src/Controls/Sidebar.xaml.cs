/*
 * Highlights one of three navigation items from the ActiveTab string and sends mouse clicks to
 * MainViewModel commands. The click handlers do not set ActiveTab themselves. The highlight
 * changes only when ActiveTab changes, through its callback or the Loaded event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VpnApp.ViewModels;

namespace VpnApp.Controls;

/// <summary>Left navigation rail — 82px wide. Toggles Home/Settings/Account + logout.</summary>
public partial class Sidebar : UserControl
{
    /// <summary>
    /// The default "Home" means the Home item is highlighted before any value is set.
    /// </summary>
    public static readonly DependencyProperty ActiveTabProperty =
        DependencyProperty.Register(nameof(ActiveTab), typeof(string), typeof(Sidebar),
            new PropertyMetadata("Home", OnActiveTabChanged));

    public string ActiveTab
    {
        get => (string)GetValue(ActiveTabProperty);
        set => SetValue(ActiveTabProperty, value);
    }

    public Sidebar()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateActive();
    }

    private static void OnActiveTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as Sidebar)?.UpdateActive();

    /// <summary>
    /// Brush lookup falls back from the control's scope to the application, then to Transparent.
    /// </summary>
    private Brush FindBrush(string key) =>
        (TryFindResource(key) ?? Application.Current?.TryFindResource(key)) as Brush ?? Brushes.Transparent;

    private void UpdateActive()
    {
        var tealSoft = FindBrush("TealSoftBrush");
        var tealDeep = FindBrush("TealDeepBrush");
        var ink2 = FindBrush("Ink2Brush");
        var transparent = Brushes.Transparent;

        // The comparisons are exact and case-sensitive; a value matching none of them leaves all
        // three items unhighlighted.
        var isHome = ActiveTab == "Home";
        var isSettings = ActiveTab == "Settings";
        var isAccount = ActiveTab == "Account";

        // Each item has a background, an accent bar and an icon fill. All three are set together
        // so an item never shows a partial highlight.
        HomeBg.Background = isHome ? tealSoft : transparent;
        HomeAccent.Visibility = isHome ? Visibility.Visible : Visibility.Collapsed;
        HomeIcon.Fill = isHome ? tealDeep : ink2;

        SetBg.Background = isSettings ? tealSoft : transparent;
        SetAccent.Visibility = isSettings ? Visibility.Visible : Visibility.Collapsed;
        SetIcon.Fill = isSettings ? tealDeep : ink2;

        AccBg.Background = isAccount ? tealSoft : transparent;
        AccAccent.Visibility = isAccount ? Visibility.Visible : Visibility.Collapsed;
        AccIcon.Fill = isAccount ? tealDeep : ink2;
    }

    private void Home_Click(object sender, MouseButtonEventArgs e)
    {
        // Execute is called without checking CanExecute. Home maps to BackToConnectionCommand. If
        // DataContext is not a MainViewModel, the click is ignored.
        if (DataContext is MainViewModel vm) vm.BackToConnectionCommand.Execute(null);
    }
    private void Settings_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.GoSettingsCommand.Execute(null);
    }
    private void Account_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.GoAccountCommand.Execute(null);
    }
    private void Logout_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.LogoutCommand.Execute(null);
    }
}
