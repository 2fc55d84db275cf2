/*
 * Launches the server executable under mono as a child process and blocks until it accepts TCP
 * connections, so tests can use Url straight away. Dispose kills that process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>Starts the vendor server's stand-in on a free loopback port, serving its own folder.</summary>
    public class Server : IDisposable
    {
        public readonly string Folder = Exe.NewDir();
        public readonly string LocalData = Exe.NewDir() + "/";
        public readonly string Url;
        readonly Process _process;

        public Server()
        {
            // Binding port 0 lets the OS choose a free port. The port is read back, then released
            // so the child server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            _process = Process.Start(new ProcessStartInfo("mono",
                $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalvilorServer.exe")}\" {port} \"{Folder}\" \"{LocalData}\"")
            { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, which is about ten seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("CalvilorServer did not start");
        }

        public void Dispose() => _process.Kill();
    }
}
