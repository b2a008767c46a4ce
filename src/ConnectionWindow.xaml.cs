/*
 * Lets the user edit the IP address and port the server listens on: the constructor fills the
 * boxes from Settings, Save checks both values and stores them in Settings, and Cancel closes
 * without saving.
 */
namespace FreeRecorderExplorer
{
    /// <summary>
    /// ConnectionWindow.xaml.cs
    /// </summary>
    using System.Net;
    using System.Windows;

    public partial class ConnectionWindow : Window
    {
        public ConnectionWindow()
        {
            InitializeComponent();

            txtIPAddress.Text = Properties.Settings.Default.IPAddress;
            txtPort.Text = Properties.Settings.Default.Port.ToString();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            int port;
            // A value that does not parse, zero, or anything above 65535 stops the save here,
            // before any setting has changed.
            if (!int.TryParse(txtPort.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                MessageBox.Show("Port must be a whole number from 1 to 65535");
                return;
            }

            string address = txtIPAddress.Text.Trim();
            IPAddress parsed;
            // An empty address passes and is saved as empty, which Server.Start turns into
            // listening on IPAddress.Any.
            if (address != "" && !IPAddress.TryParse(address, out parsed))
            {
                MessageBox.Show("IP address must be empty or a valid IP address");
                return;
            }

            Properties.Settings.Default.IPAddress = address;
            Properties.Settings.Default.Port = port;
            Properties.Settings.Default.Save();

            // The server opens its listener once, at start.
            MessageBox.Show("The new settings take effect when the application is started again");
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
