namespace FreeRecorderExplorer
{
    /// <summary>
    /// Server.cs
    /// </summary>
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public class RecordingListEventArgs : EventArgs
    {
        public RecordsCollection Recordings { get; set; }
    }

    public class DownloadingProgressEventArgs : EventArgs
    {
        public int Percentage { get; set; }
    }

    /// <summary>
    /// TCP server that the device connects to. Every message is written with BinaryWriter and
    /// starts with its kind: DEVICE name and LIST count names from the device, GET name from
    /// the explorer, FILE name length bytes as the device's answer to GET.
    /// </summary>
    public class Server : INotifyPropertyChanged
    {
        public event EventHandler<RecordingListEventArgs> RecordingListReceived;
        public event EventHandler DownloadStarted;
        public event EventHandler<DownloadingProgressEventArgs> DownloadingProgressChanged;
        public event EventHandler DownloadEnded;
        public event EventHandler ErrorDisconnected;
        public event PropertyChangedEventHandler PropertyChanged;

        readonly SynchronizationContext context;
        readonly object sync = new object();
        TcpListener listener;
        TcpClient client;
        BinaryWriter writer;
        volatile bool ended = false;

        string connection = "";
        string device = "";

        public Server()
        {
            // Captured on the creating (UI) thread, so that handlers may touch controls.
            context = SynchronizationContext.Current;
        }

        public string Connection
        {
            get { return connection; }
            private set { connection = value; Raise(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Connection"))); }
        }

        public string Device
        {
            get { return device; }
            private set { device = value; Raise(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Device"))); }
        }

        /// <summary>
        /// Listens on the IPAddress and Port settings and serves one device at a time until End().
        /// </summary>
        public void Start()
        {
            string address = Properties.Settings.Default.IPAddress;

            lock (sync)
            {
                if (ended)
                    return;
                listener = new TcpListener(address != "" ? IPAddress.Parse(address) : IPAddress.Any, Properties.Settings.Default.Port);
                listener.Start();
            }

            while (!ended)
            {
                Connection = "Waiting for a device on " + listener.LocalEndpoint;
                TcpClient tcp;
                try
                {
                    tcp = listener.AcceptTcpClient();
                }
                catch (Exception) when (ended)
                {
                    return;
                }
                Serve(tcp);
            }
        }

        /// <summary>
        /// Stops the listener and closes the connection, so that Start() returns.
        /// </summary>
        public void End()
        {
            lock (sync)
            {
                ended = true;
                listener?.Stop();
                client?.Close();
            }
        }

        /// <summary>
        /// Asks the connected device for a recording; does nothing with no device connected.
        /// </summary>
        public void DownloadRecording(string name)
        {
            lock (sync)
            {
                if (writer == null)
                    return;
                try
                {
                    writer.Write("GET");
                    writer.Write(name);
                    writer.Flush();
                }
                catch (Exception)
                {
                    // The reading thread then fails and reports the disconnection.
                    client.Close();
                }
            }
        }

        private void Serve(TcpClient tcp)
        {
            try
            {
                lock (sync)
                {
                    client = tcp;
                    writer = new BinaryWriter(tcp.GetStream());
                    // End() may have come between the accept and here.
                    if (ended)
                        tcp.Close();
                }
                Connection = "Connected: " + ((IPEndPoint)tcp.Client.RemoteEndPoint).Address;

                BinaryReader reader = new BinaryReader(tcp.GetStream());
                while (true)
                {
                    string kind = reader.ReadString();
                    if (kind == "DEVICE")
                        Device = reader.ReadString();
                    else if (kind == "LIST")
                        ReceiveList(reader);
                    else if (kind == "FILE")
                        ReceiveFile(reader);
                    else
                        throw new InvalidDataException("Unknown message: " + kind);
                }
            }
            catch (Exception)
            {
                lock (sync)
                {
                    client = null;
                    writer = null;
                }
                tcp.Close();
                Device = "";
                if (!ended)
                    Raise(() => ErrorDisconnected?.Invoke(this, EventArgs.Empty));
            }
        }

        private void ReceiveList(BinaryReader reader)
        {
            RecordsCollection recordings = new RecordsCollection();
            for (int count = reader.ReadInt32(); count > 0; count--)
                recordings.Add(new RecordItem { Name = reader.ReadString() });

            Raise(() => RecordingListReceived?.Invoke(this, new RecordingListEventArgs { Recordings = recordings }));
        }

        private void ReceiveFile(BinaryReader reader)
        {
            string name = reader.ReadString();
            long length = reader.ReadInt64();
            Raise(() => DownloadStarted?.Invoke(this, EventArgs.Empty));

            // Same fallback as MainWindow: an empty saved path means the current directory.
            string path = (Properties.Settings.Default.DownloadPath != string.Empty) ? Properties.Settings.Default.DownloadPath : Directory.GetCurrentDirectory();
            using (FileStream file = File.Create(Path.Combine(path, name)))
            {
                byte[] buffer = new byte[81920];
                long received = 0;
                int percentage = 0;
                while (true)
                {
                    int current = length == 0 ? 100 : (int)(received * 100 / length);
                    if (current != percentage)
                    {
                        percentage = current;
                        Raise(() => DownloadingProgressChanged?.Invoke(this, new DownloadingProgressEventArgs { Percentage = current }));
                    }
                    if (received == length)
                        break;

                    int read = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, length - received));
                    if (read == 0)
                        throw new EndOfStreamException();
                    file.Write(buffer, 0, read);
                    received += read;
                }
            }

            Raise(() => DownloadEnded?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Raises an event through the captured context, or on this thread where there is none.
        /// The call reads the handler when it runs.
        /// </summary>
        private void Raise(Action call)
        {
            if (context != null)
                context.Post(state => call(), null);
            else
                call();
        }
    }
}
