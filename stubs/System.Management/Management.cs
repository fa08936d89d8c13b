// Stand-in for WMI (System.Management), which is a Windows service. Only the members that
// mibelia's SerialPortManager calls. The serial ports of this "PC" are the entries named COM* in the
// current folder: a Win32_PnPEntity query lists each as a device captioned "Virtual serial port (COMn)",
// and an event watcher raises EventArrived whenever that set of entries changes (a device arrived
// or left). The watcher watches the folder that was current when it started, while it is current.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Management
{
    public enum ImpersonationLevel { Default, Anonymous, Identify, Impersonate, Delegate }

    public enum AuthenticationLevel { Default, None, Connect, Call, Packet, PacketIntegrity, PacketPrivacy, Unchanged }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }

        public void Connect()
        {
        }
    }

    public class ManagementException : Exception
    {
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery(string queryString) : base(queryString)
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get { return _properties.TryGetValue(propertyName, out object value) ? value : null; }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _query = query;
        }

        public ManagementObject[] Get()
        {
            if (!_query.QueryString.Contains("Win32_PnPEntity"))
            {
                return new ManagementObject[0];
            }
            return SerialPorts.Entries(Environment.CurrentDirectory)
                .Select(port => new ManagementObject(new Dictionary<string, object> { { "Caption", $"Virtual serial port ({port})" } }))
                .ToArray();
        }

        public void Dispose()
        {
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private volatile bool _running;

        public ManagementEventWatcher(WqlEventQuery query)
        {
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            string folder = Environment.CurrentDirectory;
            _running = true;
            var thread = new Thread(() =>
            {
                string[] known = SerialPorts.Entries(folder);
                while (_running)
                {
                    Thread.Sleep(200);
                    string[] now = SerialPorts.Entries(folder);
                    // Another current folder is another PC: what changes here now is a test's
                    // teardown, and no program runs on this PC any more to be told.
                    if (Environment.CurrentDirectory != folder)
                    {
                        break;
                    }
                    if (!now.SequenceEqual(known))
                    {
                        known = now;
                        EventArrived?.Invoke(this, new EventArrivedEventArgs());
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _running = false;
        }
    }

    internal static class SerialPorts
    {
        /// <summary>
        /// The names of the entries COM* of the folder, sorted; none once the folder is gone.</summary>
        public static string[] Entries(string folder)
        {
            try
            {
                return Directory.GetFileSystemEntries(folder, "COM*").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            }
            catch (IOException)
            {
                return new string[0];
            }
        }
    }
}
