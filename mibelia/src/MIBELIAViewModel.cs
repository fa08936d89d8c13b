/*
 * Holds the state bound to the main window: serial port names, active port numbers with a derived
 * ready flag, a check-button switch, and four log texts that can be replaced or appended to. Each
 * setter and append method changes its field under one lock, then raises PropertyChanged through
 * the base class outside the lock, so bound views refresh. PortIsReady is kept in step with
 * ActivePorts by that setter and by the add and remove methods, rather than computed when read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using mibelia.ViewModels;
using System.IO.Ports;
using System.Windows.Controls;


namespace mibelia
{
    public class MIBELIAViewModel : MIBELIAViewModelBase
    {
        /// <summary>
        /// Static, so every instance of this view model shares one lock.
        /// </summary>
        private static readonly object _locker = new object();
        //----------------------------------------------

        private bool _portIsReady;
        private List<string>    _PortList;
        private List<int>       _ActivePorts;
        private string          _LogTextMIBELIA;
        private string          _LogTextCommand;
        private string          _LogTextAVR;
        private string          _LogTextSnake;
        private bool _buttonCheckEnabled;
        //********************************************
        public bool PanelPortIsEnabled
        {
            get
            {
                // True when at least one port name is listed; PortList must be set before this is
                // read, since the getter dereferences it.
                if (_PortList.Count > 0) { return true; }
                else { return false; }
            }
        }

        public bool PortIsReady
        {
            get
            {
                return _portIsReady;
            }
            set
            {
                lock (_locker)
                {
                    _portIsReady = value;
                }
                // An empty property name tells bindings that every property changed, so all bound
                // values are read again.
                OnPropertyChanged(new PropertyChangedEventArgs(""));
            }
        }
        public bool ButtonCheckEnabled
        {
            get
            {
                return _buttonCheckEnabled;
            }
            set
            {
                lock(_locker)
                {
                    _buttonCheckEnabled = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("ButtonCheckEnabled"));
            }
        }

        // List of available serial ports
        public List<string> PortList
        {
            get
            {
                return _PortList;
            }
            set
            {
                lock (_locker)
                {
                    _PortList = value;
                }
                // Uses the all-properties notice, so PanelPortIsEnabled, which depends on this
                // list, is reread too.
                OnPropertyChanged(new PropertyChangedEventArgs(""));
            }
        }


        // List of active ports
        public List<int> ActivePorts
        {
            get
            {
                return _ActivePorts;
            }
            set
            {
                lock (_locker)
                {
                    _ActivePorts = value;
                    // Ready means at least one active port; only PortIsReady is announced, not
                    // ActivePorts itself.
                    if (_ActivePorts.Count > 0) { _portIsReady = true; }
                    else { _portIsReady = false; }
                }
                OnPropertyChanged(new PropertyChangedEventArgs("PortIsReady"));
            }
        }
        public void addActivePort(int port)
        {
            lock (_locker)
            {
                // Duplicates are kept: add 3, add 3, remove 3 leaves [3], and PortIsReady stays
                // true.
                _ActivePorts.Add(port);
                _portIsReady = true;
            }
            OnPropertyChanged(new PropertyChangedEventArgs("PortIsReady"));
        }
        public void removeActivePort(int port)
        {
            lock (_locker)
            {
                // List.Remove drops only the first match; removing a number not in the list
                // changes nothing but still raises the event.
                _ActivePorts.Remove(port);
                if (ActivePorts.Count == 0) _portIsReady = false;
            }
            OnPropertyChanged(new PropertyChangedEventArgs("PortIsReady"));
        }

        public string LogTextMIBELIA
        {
            get
            {
                return _LogTextMIBELIA;
            }
            set
            {
                lock (_locker)
                {
                    _LogTextMIBELIA = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("LogTextMIBELIA"));
            }
        }
        public void appendLogTextMIBELIA(string t)
        {
            lock (_locker)
            {
                // Appending to a null log string yields just t, since string concatenation treats
                // null as empty.
                _LogTextMIBELIA += t;
            }
            OnPropertyChanged(new PropertyChangedEventArgs("LogTextMIBELIA"));
        }

        public string LogTextCommand
        {
            get
            {
                return _LogTextCommand;
            }
            set
            {
                lock (_locker)
                {
                    _LogTextCommand = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("LogTextCommand"));
            }
        }
        public void appendLogTextCommand(string t)
        {
            lock (_locker)
            {
                _LogTextCommand += t;
            }
            OnPropertyChanged(new PropertyChangedEventArgs("LogTextCommand"));
        }

        public string LogTextAVR
        {
            get
            {
                return _LogTextAVR;
            }
            set
            {
                lock (_locker)
                {
                    _LogTextAVR = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("LogTextAVR"));
            }
        }
        public void appendLogTextAVR(string t)
        {
            lock (_locker)
            {
                _LogTextAVR += t;
            }
            OnPropertyChanged(new PropertyChangedEventArgs("LogTextAVR"));
        }

        public string LogTextSnake
        {
            get
            {
                return _LogTextSnake;
            }
            set
            {
                lock (_locker)
                {
                    _LogTextSnake = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("LogTextSnake"));
            }
        }
        public void appendLogTextSnake(string t)
        {
            lock (_locker)
            {
                _LogTextSnake += t;
            }
            OnPropertyChanged(new PropertyChangedEventArgs("LogTextSnake"));
        }

    }
}
