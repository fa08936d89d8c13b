// Stand-in for a Sanyo/Panasonic/Canon projector, on a serial cable (Plug) or on the LAN (ListenOnLan).
// Commands end in CR: "C00" powers on, "C01" powers off (both acknowledged "000"), "CR0" answers the
// status ("00" on, "80" standby), anything else "?". Bytes up to a '!' belong to other protocols and
// are ignored. On the LAN it first greets, reads the PIN line and answers "Hello" to the right PIN
// (else "ERR" and it hangs up), then takes the same commands.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.Devices
{
    public class SanyoProjector : DeviceStandIn
    {
        public bool PowerOn { get; set; }

        protected override char Terminator => '\r';

        protected override string Answer(string received)
        {
            string command = received.Substring(received.LastIndexOf('!') + 1).Trim();
            switch (command)
            {
                case "":
                    return null;
                case "C00":
                    PowerOn = true;
                    return "000\r";
                case "C01":
                    PowerOn = false;
                    return "000\r";
                case "CR0":
                    return PowerOn ? "00\r" : "80\r";
                default:
                    return "?\r";
            }
        }

        /// <summary>
        /// Listens on a loopback address.</summary>
        public void ListenOnLan(string ip, int port, string pin)
        {
            var listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            Track(listener);
            var thread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Track(client);
                        NetworkStream stream = client.GetStream();
                        Send(stream, "PIN?\r");
                        if (ReadLine(stream) == pin)
                        {
                            Send(stream, "Hello\r");
                            Serve(stream);
                        }
                        else
                        {
                            Send(stream, "ERR\r");
                            client.Close();
                        }
                    }
                }
                catch (Exception)
                {
                    // switched off
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Send(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }
    }
}
