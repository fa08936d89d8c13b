using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Stubs.Devices;
using Xunit;

namespace mibelia.Tests
{
    /// <summary>
    /// A test folder that is the current folder while the test runs, with virtual serial cables in
    /// it, the devices on them, a config file and TCP clients for the command servers.
    /// </summary>
    public sealed class Bench : IDisposable
    {
        private readonly string _oldFolder = Environment.CurrentDirectory;
        private readonly List<IDisposable> _parts = new List<IDisposable>();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mibelia-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Log = new List<string>();

        static Bench()
        {
            // The test host keeps pool threads of its own blocked, which the program has free outside
            // a test run; the command servers block one while they run a command, and the socket
            // completions of that command need another, or wait for the pool to grow.
            ThreadPool.GetMinThreads(out int workers, out int completionPorts);
            ThreadPool.SetMinThreads(workers + 8, completionPorts);
        }

        public Bench()
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
        }

        public VirtualSerialCable Cable(string portName, DeviceStandIn device = null)
        {
            var cable = new VirtualSerialCable(Folder, portName);
            _parts.Add(cable);
            if (device != null)
            {
                _parts.Add(device);
                device.Plug(cable.DevicePath);
            }
            return cable;
        }

        public MIBELIAConfiguration Config(params string[] lines)
        {
            File.WriteAllLines("config.cfg", lines);
            return new MIBELIAConfiguration("config.cfg", s => { lock (Log) Log.Add(s); });
        }

        public void AppendLog(string s)
        {
            lock (Log)
            {
                Log.Add(s);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public TcpClient Client(int port)
        {
            var client = new TcpClient("127.0.0.1", port);
            client.ReceiveTimeout = 10000;
            _parts.Add(client);
            return client;
        }

        /// <summary>
        /// Sends a command and returns the answer, up to its closing LF CR, or what came before the
        /// server closed the connection.</summary>
        public static string Ask(TcpClient client, string command)
        {
            var stream = client.GetStream();
            byte[] bytes = Encoding.UTF8.GetBytes(command);
            stream.Write(bytes, 0, bytes.Length);
            return ReadAnswer(client);
        }

        public static string ReadAnswer(TcpClient client)
        {
            var answer = new StringBuilder();
            var buffer = new byte[1024];
            int count;
            while (!answer.ToString().EndsWith("\n\r") && (count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
            {
                answer.Append(Encoding.UTF8.GetString(buffer, 0, count));
            }
            return answer.ToString();
        }

        public static void AssertAnswers(string answer, params string[] portAnswers)
        {
            Assert.StartsWith(portAnswers.Length.ToString(), answer);
            Assert.EndsWith("\n\r", answer);
            foreach (string portAnswer in portAnswers)
            {
                Assert.Contains(portAnswer + " ", answer);
            }
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldFolder;
            foreach (IDisposable part in _parts)
            {
                part.Dispose();
            }
            Directory.Delete(Folder, true);
        }
    }
}
