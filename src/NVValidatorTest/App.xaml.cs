using System.Windows;

namespace NVValidatorTest
{
    /// <summary>
    /// The WPF application; StartupUri in App.xaml opens MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
