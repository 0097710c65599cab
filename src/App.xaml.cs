using System.Windows;

namespace MMM8x8
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application
    {
    }
}
