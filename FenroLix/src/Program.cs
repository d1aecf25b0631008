namespace FenroLix
{
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for App
    /// </summary>
    public partial class App : Application
    {
    }
}
