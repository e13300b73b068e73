using System.Windows;

namespace LogReader
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
