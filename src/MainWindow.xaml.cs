using System.Windows;
using VpnApp.ViewModels;

namespace VpnApp;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // WPF can't bind a PasswordBox, so the password is copied across by hand, both ways
        // (logout clears it in the view model).
        var vm = (MainViewModel)DataContext;
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.Password) && PasswordInput.Password != vm.Password)
                PasswordInput.Password = vm.Password;
        };
    }

    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e) =>
        ((MainViewModel)DataContext).Password = PasswordInput.Password;
}
