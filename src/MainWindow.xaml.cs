/*
 * Main window of a recorder browser that lists the recordings a Server object reports and
 * downloads them into a chosen folder. StartServer runs the server on a background thread and
 * subscribes to its list, download and disconnect events, which update the list view, progress bar
 * and buttons. A single download is one DownloadRecording call from the button handler.
 * Download-all runs a worker that requests each file in turn and waits on the shared
 * AutoResetEvent, which the DownloadEnded, RecordingListReceived and ErrorDisconnected handlers
 * set. The downloadingAll flag tells those handlers whether a worker is waiting.
 */
namespace FreeRecorderExplorer
{
    /// <summary>
    /// MainWindow.xaml.cs
    /// </summary>
    using System;
    using System.Windows;
    using System.ComponentModel;
    using System.Windows.Controls;
    using System.IO;
    using System.Threading;
    using System.Media;
    using System.Linq;

    public partial class MainWindow : Window
    {
        BackgroundWorker bw;
        Server server;
        /// <summary>
        /// Hands control from the server event handlers to the download-all worker; each Set
        /// releases one WaitOne at most, and a Set with no waiter stays signalled until the next
        /// WaitOne.
        /// </summary>
        static AutoResetEvent are = new AutoResetEvent(false);

        RecordsCollection recordings;
        /// <summary>
        /// Set before each DownloadRecording call so the event handlers can show this file's name
        /// and check whether it is still in a new list.
        /// </summary>
        RecordItem downloadingFile;

        bool downloadingAll = false;

        /// <summary>
        /// One-based number of the file now being fetched during download-all. With three
        /// recordings the first shows "(1/3)", and each DownloadEnded raises it by one.
        /// </summary>
        int downloadingCnt = 0;


        public MainWindow()
        {
            InitializeComponent();

            bw = new BackgroundWorker();
            server = new Server();
        }

        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            // Runs Start on a background worker so the UI thread is not held by it.
            StartServer();

            // Lets the header controls bind to the server's properties.
            this.headerGrid.DataContext = server;

            // set download path
            if (Properties.Settings.Default.DownloadPath != "")
            {
                txtDirectory.Text = Properties.Settings.Default.DownloadPath;
            }
            else
            {
                txtDirectory.Text = Directory.GetCurrentDirectory();
            }

            btnDownload.IsEnabled = this.listviewRecordings.SelectedItem != null;
            // Stays disabled until the server delivers a recording list.
            btnDownloadAll.IsEnabled = false;
        }

        private void Window_Closed_1(object sender, EventArgs e)
        {
            server.End();
        }

        private void StartServer()
        {
            BackgroundWorker bwServer = new BackgroundWorker();

            // start server
            bwServer.DoWork += (worker, args) =>
            {
                try
                {
                    server.Start();
                }
                catch (Exception exc)
                {
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        MessageBox.Show("Critical error occured. Server is down. Restart application.\r\n" + exc.Message);
                        txtConnection.Text = "Server is down. Restart application.";
                    }));
                }
            };

            bwServer.RunWorkerAsync();


            // item processing on server delegates
            server.RecordingListReceived += (sender, args) =>
            {
                recordings = args.Recordings;
                this.listviewRecordings.DataContext = recordings;

                // During download-all, a list without the requested file is the device's answer to
                // that request, so it wakes the waiting worker instead of re-enabling the button.
                if (!downloadingAll)
                    this.btnDownloadAll.IsEnabled = true; // enable button for downloading all files
                else if (!recordings.Any(r => r.Name == downloadingFile.Name))
                    are.Set();
            };

            server.DownloadStarted += (sender, args) =>
            {
                txtDownloadingFile.Text = "Downloading: " + downloadingFile.Name;
                
                if (downloadingAll)
                    txtDownloadingFile.Text += " (" + downloadingCnt + "/" + recordings.Count + ")";

                txtDownloadingFile.Visibility = Visibility.Visible;
                txtPercent.Text = "0 %";
                txtPercent.Visibility = Visibility.Visible;
                pbDownloading.Value = 0;
                pbDownloading.Visibility = Visibility.Visible;
                this.btnDownloadAll.IsEnabled = false; // disable button for downloading all files
                this.btnDownload.IsEnabled = false; // disable button for downloading one selected file
            };

            server.DownloadEnded += (sender, args) =>
            {
                pbDownloading.Visibility = Visibility.Hidden;
                txtPercent.Visibility = Visibility.Hidden;
                txtDownloadingFile.Text = "File " + downloadingFile.Name + " has been successfully downloaded";

                if (!downloadingAll) // if not download all, enable button for downloading all files
                {
                    SystemSounds.Asterisk.Play();
                    this.btnDownload.IsEnabled = true;
                    this.btnDownloadAll.IsEnabled = true;
                }
                else
                {
                    downloadingCnt++;
                    are.Set();
                }
            };

            server.DownloadingProgressChanged += (sender, args) =>
            {
                pbDownloading.Value = args.Percentage;
                txtPercent.Text = args.Percentage.ToString() + " %";
            };

            server.ErrorDisconnected += (sender, args) =>
            {
                pbDownloading.Visibility = Visibility.Hidden;
                txtPercent.Visibility = Visibility.Hidden;
                txtDownloadingFile.Visibility = Visibility.Hidden;
                // Drops the list, so download-all can't start again until a new list arrives.
                recordings = null;
                this.listviewRecordings.DataContext = null;
                this.btnDownloadAll.IsEnabled = false;

                // The flag is cleared before Set, so the woken worker sees false and stops instead
                // of requesting the next file.
                if (downloadingAll) // thread in btnDownloadAll_Click wait for response, check still valid response
                {
                    downloadingAll = false;
                    are.Set();
                }
            };

        }

        #region events

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {

            #region check if something is selected in listview
            if (this.listviewRecordings.SelectedItem == null)
            {
                MessageBox.Show("You must select recording in data grid before downloading");
                return;
            }
            #endregion

            RecordItem item = (RecordItem) this.listviewRecordings.SelectedItem;
            // Stored before the request so the DownloadStarted and DownloadEnded handlers report
            // this item's name.
            this.downloadingFile = item;

            #region exception if in current path exists file with given name
            // Same rule as at startup: an empty setting falls back to the current directory.
            string path = (Properties.Settings.Default.DownloadPath != string.Empty) ? Properties.Settings.Default.DownloadPath : Directory.GetCurrentDirectory();

            if (File.Exists(path + "\\" + item.Name)) // file is in folder 
            {
                // Answering No cancels the download. Yes overwrites the existing file.
                if (showQuestion("File " + item.Name + " already exists in current path (" + path + "). Do you want overwrite it?") == MessageBoxResult.No)
                    return;
            }
            #endregion

            server.DownloadRecording(item.Name);
        }


        private void btnDownloadAll_Click(object sender, RoutedEventArgs e)
        {
            #region exception if in current path exists file with given name
            string path = (Properties.Settings.Default.DownloadPath != string.Empty) ? Properties.Settings.Default.DownloadPath : Directory.GetCurrentDirectory();

            // Every recording whose name already exists in the target folder is listed, one name
            // per line, in a single overwrite question. No cancels the whole batch.
            var existing = recordings.Where(r => File.Exists(Path.Combine(path, r.Name))).ToList();
            string strExisting = "";
            if (existing.Count > 0)
            {
                foreach (var exist in existing)
                    strExisting += exist.Name + "\r\n";

                if (showQuestion("Some files already exist in current path (" + path + "). Do you want overwrite them?\r\nFiles:\r\n" + strExisting) == MessageBoxResult.No)
                    return;
            }
            #endregion

            this.btnDownloadAll.IsEnabled = false;
            this.btnDownload.IsEnabled = false;
            downloadingCnt = 1;

            // The worker loops over the collection held at click time. A new list from the server
            // replaces the recordings field, but it does not change what this loop visits.
            RecordsCollection recs = recordings;

            // thread for sending requests for all recordings
            BackgroundWorker bwDownloadAll = new BackgroundWorker();
            bwDownloadAll.DoWork += (worker, args) =>
            {
                foreach (RecordItem item in recs)
                {
                    downloadingFile = item;
                    server.DownloadRecording(item.Name);
                    // Blocks until DownloadEnded, a list without this file, or a disconnect calls
                    // Set.
                    are.WaitOne();

                    if (!downloadingAll) // error occured / disconnection / stop
                        return;
                }

                // Reached only after every file was processed without a disconnect. The button
                // changes go through the Dispatcher because this code runs on the worker thread.
                SystemSounds.Asterisk.Play();
                downloadingAll = false;
                this.Dispatcher.BeginInvoke(new Action(() => {
                    this.btnDownloadAll.IsEnabled = true;
                    this.btnDownload.IsEnabled = true;
                }));
            };

            // Set before the worker starts so the handlers see download-all mode from the first
            // request, and so the check after WaitOne does not stop the loop early.
            downloadingAll = true;
            bwDownloadAll.RunWorkerAsync();
        }

        private void btnChangeDir_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // An empty selection leaves the previous folder in place. Save writes the setting
                // to storage, so the choice holds for later runs.
                if (dialog.SelectedPath != "")
                {
                    Properties.Settings.Default.DownloadPath = dialog.SelectedPath;
                    Properties.Settings.Default.Save();
                    txtDirectory.Text = dialog.SelectedPath;
                }
            }
        }


        private void listviewRecordings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection doesn't enable Download while a file or download-all is in progress.
            this.btnDownload.IsEnabled = this.listviewRecordings.SelectedItem != null && !downloadingAll && pbDownloading.Visibility != Visibility.Visible;
        }

        private void btnConnection_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the connection window is closed.
            ConnectionWindow wnd = new ConnectionWindow();
            wnd.ShowDialog();
        }

        /// <summary>
        /// Modal Yes/No prompt with a warning icon. Callers stop their action on No.
        /// </summary>
        private MessageBoxResult showQuestion(string msg)
        {
            return MessageBox.Show(msg, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        }

        private void btnInfo_Click(object sender, RoutedEventArgs e)
        {
            InfoWindow wnd = new InfoWindow();
            wnd.ShowDialog();
        }

        #endregion
    }
}
