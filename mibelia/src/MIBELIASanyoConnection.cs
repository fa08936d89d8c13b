/*
 * Keeps one link to a projector, either serial or TCP depending on which constructor ran, and
 * routes Open, Close, Write and Read to it under one per-instance lock. _communicationMethod picks
 * the transport: 0 for serial, 1 for network. Write and Read do nothing until Open has set
 * _isConnected, so Open must be called first. Write ends each command with a carriage return and
 * Read strips trailing ones, so CheckIfConnectedToSanyo can send "CR0" and compare the bare reply
 * with StatusCodes.
 */
using System;
using System.IO.Ports;

namespace mibelia
{
    public class MIBELIASanyoConnection
    {
        /// <summary>
        /// Only the serial constructor sets this, so it stays null on a network instance.
        /// </summary>
        private MIBELIAComConnection _comConnection;

        private readonly string _comPort;
        private readonly int _baudrate;
        private readonly Parity _parity;
        private readonly int _databits;
        private readonly StopBits _stopBits;
        private readonly int _timeout;

        /// <summary>
        /// Only the network constructor sets this, so it stays null on a serial instance.
        /// </summary>
        private MIBELIANetworkConnection _netConnection;
        private readonly string _ip;
        private readonly int _tcpPort;

        /// <summary>
        /// Set once by the constructor: 0 serial, 1 network; every public method switches on it.
        /// </summary>
        private readonly int _communicationMethod;

        /// <summary>
        /// Gates Write, Read and the status check; only Open sets it true and only Close sets it
        /// false.
        /// </summary>
        private bool _isConnected;
        private readonly bool _synced;

        private readonly appendToLogFunc _logFunc;

        /// <summary>
        /// Every public method and both constructors take this lock; Monitor locks are re-entrant,
        /// so CheckIfConnectedToSanyo can call Write and Read while holding it.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Sent followed by CRLF as the first line after a network connect in Open.
        /// </summary>
        private string _PIN = "0000";

        public string Peer { get; }

        /// <summary>
        /// The replies to the status read "CR0" that only a Sanyo/Panasonic/Canon projector gives.
        /// </summary>
        public static readonly string[] StatusCodes = { "80", "00", "40", "20", "10", "28", "88", "24", "04", "21", "81" };

        /// <summary>
        /// Returns the serial port name, or the IP when _comPort is null or empty, which is always
        /// the case after the network constructor.
        /// </summary>
        public string port
        {
            get
            {
               if (string.IsNullOrEmpty(_comPort)) return _ip;
               else return _comPort;
            }
        }

        /// <summary>
        /// Builds the serial link without opening it; with the defaults it is 19200 baud, no
        /// parity, 8 data bits, one stop bit and a 3000 timeout.
        /// </summary>
        public MIBELIASanyoConnection(appendToLogFunc logFunc, string comPort, int timeout = 3000, bool synced = true, int baudrate = 19200, Parity parity = Parity.None, int databits = 8, StopBits stopbits = StopBits.One)
        {
            lock (_locker)
            {
                _logFunc = logFunc;

                Peer = comPort;
                _comPort = comPort;
                _synced = synced;
                _baudrate = baudrate;
                _parity = parity;
                _databits = databits;
                _stopBits = stopbits;
                _timeout = timeout;

                _communicationMethod = 0;

                _comConnection = new MIBELIAComConnection(_comPort, _baudrate, _logFunc, _timeout, _parity, _databits, stopbits);
                _isConnected = false;

                _logFunc($"   + using port {_comPort}\n");
            }
        }

        /// <summary>
        /// Builds the network link without connecting; unlike the serial constructor it writes no
        /// log line.
        /// </summary>
        public MIBELIASanyoConnection(appendToLogFunc logFunc, int tcpPort, string ip, bool synced = true, int timeout = 3000)
        {
           lock (_locker)
           {
                _logFunc = logFunc;

                Peer = ip;
                _ip = ip;
                _tcpPort = tcpPort;
                _synced = synced;
                _communicationMethod = 1;

                _netConnection = new MIBELIANetworkConnection(_ip, _tcpPort, timeout);
                _isConnected = false;
            }
        }

        /// <summary>
        /// Closes a link still marked connected when the object is finalized.
        /// </summary>
        ~MIBELIASanyoConnection()
        {
            if (this == null) return;
            if (_isConnected)
            {
                Close();
            }
        }

        /// <summary>
        /// Opening an already open connection does nothing. A serial open counts as connected
        /// without any reply from the device. A network open only counts as connected once the
        /// reply to the PIN contains "Hello". Otherwise the link is dropped, _isConnected stays false
        /// and every Write and Read does nothing.
        /// </summary>
        public void Open()
        {
            lock (_locker)
            {
                if (this == null) return;
                if (_isConnected) return;

                switch (_communicationMethod)
                {
                    case 0:
                       _comConnection.Open();
                       _isConnected = true;
                       return;

                    case 1:
                        // The first Read's result is dropped, so the "Hello" check below sees the
                        // reply that follows the PIN.
                        _netConnection.Connect(1);
                        _netConnection.Read();
                        _netConnection.Write($"{_PIN}\r\n");
                        if (_netConnection.Read().Contains("Hello"))
                        {
                            _isConnected = true;
                            return;
                        }
                        // A reply without "Hello" leaves _isConnected false, so a later Open
                        // retries the whole handshake.
                        _netConnection.Disconnect();
                        break;

                    default:
                        _logFunc($"Error connecting to Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        break;
                }
            }
        }

        public void Close()
        {
            lock (_locker)
            {
                if (this == null) return;
                if (!_isConnected) return;

                switch (_communicationMethod)
                {
                    case 0:
                        _comConnection.Close();
                        break;

                    case 1:
                        _netConnection.Disconnect();
                        break;

                    default:
                        _logFunc($"Error disconnecting from Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        break;
                }
                // Cleared even in the default branch, so the object always ends up marked closed.
                _isConnected = false;
            }
        }

        public bool CheckIfConnectedToSanyo()
        {
            lock (_locker)
            {
                if (this == null) return false;
                if (!_isConnected) return false;

                // A reply of "00\r" is read back as "00", found in StatusCodes, and gives true; an
                // empty reply from a failed or unconnected Read gives false.
                Write("CR0");
                string regStatus = Read();
                return Array.IndexOf(StatusCodes, regStatus) >= 0;
            }

        }

        public void Write(string command)
        {
            lock (_locker)
            {
                if (this == null) return;
                if (!_isConnected) return;
                // "CR0" becomes "CR0\r", while "CR0\r" is sent unchanged, so callers may pass
                // either form.
                if (!command.EndsWith("\r")) command += "\r";

                switch (_communicationMethod)
                {
                    case 0:
                        _comConnection.Write(command);
                        return;

                    case 1:
                        _netConnection.Write(command);
                        return;

                    default:
                        _logFunc($"Error writing to Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                        return;
                 }
            }
        }

        public string Read()
        {
            string buffer="";
            lock (_locker)
            {
                if (this == null) return buffer;
                if (!_isConnected) return buffer;
                try
                {
                    switch (_communicationMethod)
                    {
                        case 0:
                            buffer += _comConnection.ReadTo("\r");
                            break;

                        case 1:
                            buffer += _netConnection.Read();
                            break;

                        default:
                            _logFunc($"Error reading from Sanyo/Panasonic/Canon projector due to wrong CommunicationMethod.\n");
                            break;
                    }

                    if (buffer.EndsWith("\r"))
                    {
                        // TrimEnd removes every trailing carriage return, so "80\r\r" becomes
                        // "80".
                        buffer = buffer.TrimEnd('\r');
                    }
                    return buffer;
                }
                catch (Exception)
                {
                    // Any exception from either transport gives an empty string, which callers
                    // cannot tell apart from a Read on a closed link.
                    buffer = "";
                    return buffer;
                }
            }
        }
    }
}
