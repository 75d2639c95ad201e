using System.Windows;

namespace MiKara;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
