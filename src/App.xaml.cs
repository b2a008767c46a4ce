namespace FreeRecorderExplorer
{
    using System.Windows;

    public partial class App : Application
    {
    }
}
