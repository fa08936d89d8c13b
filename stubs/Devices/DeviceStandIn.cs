// Base of the device stand-ins: runs a device's text protocol over the device end of a virtual
// serial cable (opened with System.IO.Ports) or over any other stream. Each received piece that
// ends in the device's terminator goes to Answer, and what Answer returns is sent back.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Stubs.Devices
{
    public abstract class DeviceStandIn : IDisposable
    {
        private readonly List<IDisposable> _transports = new List<IDisposable>();

        /// <summary>
        /// The character that ends a command of this device.</summary>
        protected abstract char Terminator { get; }

        /// <summary>
        /// The reply to what arrived before a terminator, or null for none.</summary>
        protected abstract string Answer(string received);

        /// <summary>
        /// Connects the device to the device end of a cable.</summary>
        public void Plug(string devicePath)
        {
            var port = new SerialPort(devicePath, 19200);
            port.Open();
            Track(port);
            Serve(port.BaseStream);
        }

        protected void Track(IDisposable transport)
        {
            lock (_transports)
            {
                _transports.Add(transport);
            }
        }

        /// <summary>
        /// Answers the commands that arrive on the stream, on a thread of its own, until it closes.</summary>
        protected void Serve(Stream stream)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    var received = new StringBuilder();
                    var buffer = new byte[256];
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        foreach (char c in Encoding.ASCII.GetString(buffer, 0, count))
                        {
                            if (c != Terminator)
                            {
                                received.Append(c);
                                continue;
                            }
                            string reply;
                            lock (this)
                            {
                                reply = Answer(received.ToString());
                            }
                            received.Clear();
                            if (reply != null)
                            {
                                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                                stream.Write(bytes, 0, bytes.Length);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // the cable was pulled or the device switched off
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Dispose()
        {
            lock (_transports)
            {
                foreach (IDisposable transport in _transports)
                {
                    transport.Dispose();
                }
                _transports.Clear();
            }
        }
    }
}
