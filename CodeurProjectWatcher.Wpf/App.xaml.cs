using System.Windows;

namespace CodeurProjectWatcher.Wpf
{
    public partial class App : Application
    {
    }
}
