using System.Windows;

namespace DataBaseConfig
{
    /// <summary>
    /// Interaktionslogik für App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
