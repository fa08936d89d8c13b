/*
 * Tracks the names of the COM ports present on this machine using WMI. The constructor starts a
 * watcher for device arrival and removal events, and each event reruns DiscoverSerialDevices,
 * which callers can also invoke directly. That method reads the captions of error-free Plug and
 * Play devices and extracts the "COMn" part. Only when this set differs from the stored one does
 * it store the new list, sorted, and raise Changed. Dispose stops the watcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;


namespace mibelia
{
    public sealed class SerialPortManager : IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Started in the constructor and stopped in Dispose; events trigger a rescan only between
        /// the two.
        /// </summary>
        private readonly ManagementEventWatcher _deviceWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));
        /// <summary>
        /// Starts empty, so the first scan that finds any port counts as a change and raises
        /// Changed.
        /// </summary>
        private List<string> _serialPorts = new List<string>();
        // WMI events arrive on worker threads and may meet a manual rescan
        private readonly object _locker = new object();

        // --------------------------------------------------------------------
        // Constructor
        // --------------------------------------------------------------------
        public SerialPortManager()
        {
            _deviceWatcher.EventArrived += new EventArrivedEventHandler(_deviceWatcher_EventArrived);
            _deviceWatcher.Start();
        }

        // --------------------------------------------------------------------
        public void Dispose()
        {
            _deviceWatcher.Stop();
        }

        // --------------------------------------------------------------------
        public event SerManagerChangedEventHandler Changed;
        private void OnChanged(EventArgs e)
        {
            // Raised while DiscoverSerialDevices holds _locker, on whatever thread ran the scan;
            // handlers run before the scan returns.
            if (Changed != null)
                Changed(this, e);
        }

        // --------------------------------------------------------------------
        public List<string> SerialPorts
        {
            get { return _serialPorts; }
            private set { _serialPorts = value; OnPropertyChanged(); }
        }

        // --------------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        // --------------------------------------------------------------------
        void _deviceWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            DiscoverSerialDevices();
        }

        // --------------------------------------------------------------------
        private static ConnectionOptions PrepareOptions()
        {
            var options = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.Default,
                EnablePrivileges = true
            };
            return options;
        }

        // --------------------------------------------------------------------
        private static ManagementScope PrepareScope(string machineName, ConnectionOptions options, string path)
        {
            // Builds a path such as \\MACHINE\root\CIMV2 and connects at once, so a connection
            // failure surfaces here as an exception.
            var scope = new ManagementScope { Path = new ManagementPath(@"\\" + machineName + path), Options = options };
            scope.Connect();
            return scope;
        }

        // --------------------------------------------------------------------
        public void DiscoverSerialDevices()
        {
            var currList = new List<string>();
            currList.Clear();

            // Only ManagementException is caught; the stored list then stays as it was and no
            // event is raised.
            try
            {
                // Queries all available COM ports of Windows
                var options = PrepareOptions();
                var scope = PrepareScope(Environment.MachineName, options, @"\root\CIMV2");
                var query = new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    string sCaption = null;
                    foreach (ManagementObject device in searcher.Get())
                    {
                        if (device == null) continue;
                        var o = device["Caption"];
                        if (o == null) continue;
                        {
                            sCaption = o.ToString();
                            if (sCaption.Contains("(COM"))
                            // ports that are already in use are included as well
                            {
                                // For the caption 'USB Serial Device (COM3)', the text from the
                                // last '(COM' is '(COM3)', and removing the brackets leaves
                                // 'COM3'.
                                string portName = sCaption.Substring(sCaption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                                currList.Add(portName);
                            }
                        }
                    }
                }

                lock (_locker)
                {
                    // Comparing both differences treats the lists as sets, so a change of order
                    // alone never counts. With no change, the method returns, keeping the old list
                    // and raising nothing.
                    var removedDevices = SerialPorts.Except(currList).ToList();
                    var addedDevices = currList.Except(SerialPorts).ToList();
                    if (!removedDevices.Any() && !addedDevices.Any()) return;
                    // Sorts by string comparison, so COM10 comes before COM2.
                    currList.Sort();
                    _serialPorts.Clear();
                    // The stored reference is replaced by the new sorted list, not refilled in
                    // place.
                    _serialPorts = currList;
                    OnChanged(EventArgs.Empty);
                }
            }

            catch (ManagementException)
            {
            }
        }

        // --------------------------------------------------------------------
        private void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            // Copying the handler first means a subscriber removed meanwhile can't leave a null
            // delegate to be called.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
