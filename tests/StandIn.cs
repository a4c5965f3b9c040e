using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DUC.Tests
{
    // Runs stubs/update_server.py on free ports with its own state, and sends the client's requests through it.
    public sealed class StandIn : IDisposable
    {
        readonly Process server;
        public int UdpPort { get; private set; }

        public StandIn()
        {
            // Four levels up from the test binaries to the stubs folder.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            // The certificate is made and trusted once; the accounts start afresh on every run.
            string state = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stand-in-state");
            Directory.CreateDirectory(state);
            // Only the state file is deleted, so the accounts start afresh while the certificate
            // in the same folder is kept.
            File.Delete(Path.Combine(state, "state.json"));
            // Binding to port 0 lets the system pick a free port; the socket is released at once
            // so the script can bind it.
            int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
            UdpPort = FreePort(SocketType.Dgram, ProtocolType.Udp);
            server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port {1} --udp-port {2} --state \"{3}\"",
                Path.Combine(stubs, "update_server.py"), port, UdpPort, state)) { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();   // the line it prints once it listens
            // The server's certificate is trusted for the user before any HTTPS request goes
            // through it.
            Process.Start(new ProcessStartInfo("cert-sync", "--user --quiet \"" + Path.Combine(state, "cert.pem") + "\"") { UseShellExecute = false }).WaitForExit();
            // From here on every client request reaches the stub through this proxy.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        static int FreePort(SocketType type, ProtocolType protocol)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, type, protocol))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        public void Dispose()
        {
            // Null means no proxy, so later code connects directly.
            WebRequest.DefaultWebProxy = null;
            if (!server.HasExited)
                server.Kill();
        }
    }
}
