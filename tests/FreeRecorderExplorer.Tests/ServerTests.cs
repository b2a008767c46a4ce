/*
 * Drives Server against the Device stub over loopback TCP and checks the events it raises, in
 * order. Each test sets its own port and folders in Settings and builds the Server with no
 * synchronization context, so handlers run on the server thread and append strings to one queue.
 * StartServer runs the blocking Start on its own thread, ConnectDevice attaches a stub device, and
 * Next takes the events one by one.
 */
namespace FreeRecorderExplorer.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using FreeRecorderExplorer.Properties;
    using FreeRecorderExplorer.Stubs;
    using Xunit;

    // Settings.Default is shared by all tests.
    [CollectionDefinition("Settings", DisableParallelization = true)]
    public class SettingsCollection
    {
    }

    [Collection("Settings")]
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// A new instance is built for each test, so the folders start fresh, and Dispose deletes
        /// them.
        /// </summary>
        readonly string downloads = Directory.CreateTempSubdirectory().FullName;
        readonly string recordings = Directory.CreateTempSubdirectory().FullName;
        readonly BlockingCollection<string> events = new BlockingCollection<string>();
        readonly Server server;
        Thread serverThread;
        Exception startError;

        public ServerTests()
        {
            Settings.Default.IPAddress = "127.0.0.1";
            Settings.Default.Port = FreePort();
            Settings.Default.DownloadPath = downloads;

            // Off the runner's context, so that events come in order on the server's thread.
            SynchronizationContext saved = SynchronizationContext.Current;
            // With no context captured, Raise calls handlers directly instead of posting them.
            SynchronizationContext.SetSynchronizationContext(null);
            server = new Server();
            SynchronizationContext.SetSynchronizationContext(saved);

            server.RecordingListReceived += (s, a) => events.Add("list " + string.Join(",", a.Recordings.Select(r => r.Name)));
            server.DownloadStarted += (s, a) => events.Add("started");
            server.DownloadingProgressChanged += (s, a) => events.Add("progress " + a.Percentage);
            server.DownloadEnded += (s, a) => events.Add("ended");
            server.ErrorDisconnected += (s, a) => events.Add("disconnected");
            // Handlers run inside the setter after the field is assigned, so this reads the value
            // just set.
            server.PropertyChanged += (s, a) => events.Add(a.PropertyName == "Device" ? "device " + server.Device : "connection " + server.Connection);
        }

        public void Dispose()
        {
            server.End();
            // End closes the listener and client so that Start returns, and the timeout keeps
            // cleanup from hanging.
            serverThread?.Join(5000);
            Directory.Delete(downloads, true);
            Directory.Delete(recordings, true);
        }

        static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is then released for the server to
            // bind.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void StartServer()
        {
            serverThread = new Thread(() =>
            {
                // Start blocks in its accept loop, and any exception it throws is kept for the
                // test to check.
                try { server.Start(); }
                catch (Exception e) { startError = e; }
            });
            serverThread.Start();
            // Waiting is reported only after listener.Start, so a device that connects next is not
            // refused.
            Assert.StartsWith("connection Waiting for a device on 127.0.0.1:", Next());
        }

        TcpClient ConnectDevice(string name)
        {
            TcpClient device = new TcpClient("127.0.0.1", Settings.Default.Port);
            Task.Run(() => Device.Serve(device.GetStream(), recordings, name, TextWriter.Null));
            return device;
        }

        string Next()
        {
            string e;
            Assert.True(events.TryTake(out e, 10000), "no event came");
            return e;
        }

        [Fact]
        public void DeviceNameAndListArrive()
        {
            // Written b first, yet listed a,b: the stub sorts names ordinally and the server keeps
            // that order.
            File.WriteAllText(Path.Combine(recordings, "b.3gp"), "b");
            File.WriteAllText(Path.Combine(recordings, "a.3gp"), "a");
            StartServer();

            ConnectDevice("Phone");

            Assert.Equal("connection Connected: 127.0.0.1", Next());
            Assert.Equal("device Phone", Next());
            Assert.Equal("list a.3gp,b.3gp", Next());
        }

        [Fact]
        public void RecordingDownloadsByteForByteWithEventsInOrder()
        {
            byte[] content = new byte[300000];
            new Random(1).NextBytes(content);
            File.WriteAllBytes(Path.Combine(recordings, "rec.3gp"), content);
            File.WriteAllText(Path.Combine(downloads, "rec.3gp"), "an older download");
            StartServer();
            ConnectDevice("Phone");
            // LIST arrives after the writer is set, so DownloadRecording is not ignored.
            while (!Next().StartsWith("list")) { }

            server.DownloadRecording("rec.3gp");

            Assert.Equal("started", Next());
            int last = 0;
            for (string e = Next(); e != "ended"; e = Next())
            {
                int percentage = int.Parse(e.Substring("progress ".Length));
                // Progress is raised only when the whole percentage changes, so values rise
                // strictly whatever size each read returns; full 81920-byte reads of 300000 bytes
                // would give 27, 54, 81, 100.
                Assert.True(percentage > last);
                last = percentage;
            }
            Assert.Equal(100, last);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(downloads, "rec.3gp")));
        }

        [Fact]
        public void MissingRecordingBringsListAndEmptyOneEndsAt100()
        {
            File.WriteAllBytes(Path.Combine(recordings, "empty.3gp"), new byte[0]);
            StartServer();
            ConnectDevice("Phone");
            while (!Next().StartsWith("list")) { }

            server.DownloadRecording("gone.3gp");
            // The stub answers a GET for an unknown name with a fresh LIST.
            Assert.Equal("list empty.3gp", Next());

            server.DownloadRecording("empty.3gp");
            // With length 0 the first pass computes 100, unlike the initial 0, so one progress
            // event comes before the break.
            Assert.Equal(new[] { "started", "progress 100", "ended" }, new[] { Next(), Next(), Next() });
            Assert.Empty(File.ReadAllBytes(Path.Combine(downloads, "empty.3gp")));
        }

        [Fact]
        public void DeviceGoingAwayIsReportedAndNextDeviceIsServed()
        {
            StartServer();
            TcpClient first = ConnectDevice("First");
            while (!Next().StartsWith("list")) { }

            first.Close();

            // The failed read lands in Serve's catch, which clears Device before raising
            // ErrorDisconnected, and then Start waits again.
            Assert.Equal("device ", Next());
            Assert.Equal("disconnected", Next());
            Assert.StartsWith("connection Waiting for a device on ", Next());
            server.DownloadRecording("nobody.3gp"); // no device: nothing is sent, nothing fails

            ConnectDevice("Second");
            Assert.Equal("connection Connected: 127.0.0.1", Next());
            Assert.Equal("device Second", Next());
            Assert.Equal("list ", Next());

            // End() while connected: Start() returns, with no ErrorDisconnected.
            server.End();
            Assert.True(serverThread.Join(5000));
            Assert.Null(startError);
            // End sets ended first, so Serve's catch raises no ErrorDisconnected and Start's loop
            // exits.
            Assert.DoesNotContain("disconnected", events.ToArray());
        }

        [Fact]
        public void TakenPortMakesStartThrow()
        {
            TcpListener taken = new TcpListener(IPAddress.Loopback, Settings.Default.Port);
            taken.Start();
            try
            {
                // Binding the port the other listener holds makes listener.Start throw, and the
                // exception leaves Start on this thread.
                Assert.Throws<SocketException>(() => server.Start());
            }
            finally
            {
                taken.Stop();
            }
        }
    }
}
