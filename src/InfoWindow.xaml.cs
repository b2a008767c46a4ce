/*
 * Shows an about box whose text gives the running assembly's version, and closes when OK is
 * pressed.
 */
namespace FreeRecorderExplorer
{
    /// <summary>
    /// InfoWindow.xaml.cs
    /// </summary>
    using System.Reflection;
    using System.Windows;

    public partial class InfoWindow : Window
    {
        public InfoWindow()
        {
            InitializeComponent();

            txtVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
