// Stand-in for the phone's recorder app (the device): not the real app. It connects to the
// explorer and serves the files of one folder as recordings, in the protocol that Server defines.
namespace FreeRecorderExplorer.Stubs
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;

    public static class Device
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 3 || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("usage: Device HOST PORT FOLDER [NAME]");
                return 1;
            }

            using (TcpClient client = new TcpClient(args[0], port))
                Serve(client.GetStream(), args[2], args.Length > 3 ? args[3] : "Device", Console.Out);
            return 0;
        }

        /// <summary>
        /// Sends DEVICE and LIST, then answers each GET until the explorer closes the connection.
        /// </summary>
        public static void Serve(Stream stream, string folder, string name, TextWriter log)
        {
            BinaryReader reader = new BinaryReader(stream);
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write("DEVICE");
            writer.Write(name);
            SendList(writer, folder);

            try
            {
                while (true)
                {
                    string kind = reader.ReadString();
                    if (kind != "GET")
                        throw new InvalidDataException("Unknown request: " + kind);

                    string recording = reader.ReadString();
                    if (Names(folder).Contains(recording))
                    {
                        using (FileStream file = File.OpenRead(Path.Combine(folder, recording)))
                        {
                            writer.Write("FILE");
                            writer.Write(recording);
                            writer.Write(file.Length);
                            writer.Flush();
                            file.CopyTo(stream);
                        }
                        log.WriteLine("GET " + recording + ": sent the file");
                    }
                    else
                    {
                        SendList(writer, folder);
                        log.WriteLine("GET " + recording + ": no such file, sent the list");
                    }
                }
            }
            catch (IOException)
            {
                // The explorer closed the connection.
            }
        }

        static string[] Names(string folder)
        {
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        static void SendList(BinaryWriter writer, string folder)
        {
            string[] names = Names(folder);
            writer.Write("LIST");
            writer.Write(names.Length);
            foreach (string n in names)
                writer.Write(n);
            writer.Flush();
        }
    }
}
