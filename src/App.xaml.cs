using System.Windows;

namespace VpnApp;

public partial class App : Application
{
}
