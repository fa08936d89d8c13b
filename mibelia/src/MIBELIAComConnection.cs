/*
 * Wraps one serial port and probes which kind of device is connected to it. Every port operation
 * takes the same lock and returns a neutral value (nothing, -1 or an empty string) when the port
 * is closed. On an I/O error it closes the port and rethrows, so IsOpen reads false afterwards.
 * Each of the four checkFor methods clears its flag, opens the port if it was closed, sends one
 * query and reads the answer. It then restores the open or closed state it found and sets the flag
 * only when the answer matches. Callers read the results through the Is...Connection properties.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Windows;

namespace mibelia
{
    public class MIBELIAComConnection
    {
        // -----------------------------------------
        private const string _cmdGet    = "get ID\r";

        private const string _cmdPWR = "#PWR?!";     // CYROTIX "get power state" command
        private const string _exPWR  = "#PWR=";      // Expected response prefix (power state)

        private const string _cmdCR0 = "CR0\r";      // SANYO "status read" command
        private const string _cmdOPSTATUS = "op status ?\r";   // VIVITEK "operation status" query
        private const string _exOPSTATUS  = "OP STATUS";        // Expected response (operation status)

        /// <summary>
        /// Created in the constructor and kept for the object's life; Close leaves it in place so
        /// Open can reopen it.
        /// </summary>
        private SerialPort          _port;
        /// <summary>
        /// Serialises every port call and probe; C# locks are reentrant, so a probe holding it can
        /// call Open, WriteLine and Close without deadlocking.
        /// </summary>
        private readonly object     _locker = new object();
        /// <summary>
        /// Applied as both read and write timeout, in milliseconds, each time Open succeeds.
        /// </summary>
        private int                 _timeOut;
        private bool                _isAVRConnection;
        private bool                _isSanyoConnection;
        private bool                _isVivitekConnection;
        private bool                _isCyrotixConnection;
        private appendToLogFunc     _logFunc;

        // -----------------------------------------
        public bool IsOpen
        {
            get
            {
                // Gives false instead of throwing when no port object exists.
                if (_port == null) { return false; }
                return _port.IsOpen;
            }
        }
        /// <summary>
        /// Each flag stays false until its probe succeeds, and is cleared again whenever that probe
        /// starts over.
        /// </summary>
        public bool IsAVRConnection
        {
            get
            {
                return _isAVRConnection;
            }
        }
        public bool IsSanyoConnection
        {
            get
            {
                return _isSanyoConnection;
            }
        }
        public bool IsVivitekConnection
        {
            get
            {
                return _isVivitekConnection;
            }
        }
        public bool IsCyrotixConnection
        {
            get
            {
                return _isCyrotixConnection;
            }
        }

        public string port
        {
            get
            {
                // Gives the name passed to the constructor, or an empty string when no port object
                // exists.
                if (_port != null) return _port.PortName;
                return String.Empty;
            }
        }

        //============================================
        public MIBELIAComConnection(string portName, int baudrate, appendToLogFunc logFunc, int timeOut,
                                    Parity par = Parity.None, int dbits = 8 , StopBits sbits = StopBits.One)
        {
            try
            {
                _logFunc = logFunc;
                _timeOut = timeOut;
                // Only builds the SerialPort; nothing is opened until Open is called.
                _port = new SerialPort(portName,baudrate,par,dbits,sbits);
            }
            catch (Exception)
            {
                throw;
            }
        }


        //=============================================
        ~MIBELIAComConnection()
        {
            lock (_locker)
            {
                if (_port == null) return;
                else if (_port.IsOpen)
                {
                    _port.Close();
                }
            }
        }

        // SerPort functions **********************************************
        public void Open()
        {
            lock (_locker)
            {
                // Opening a port that is already open would throw, so this returns early instead.
                if (_port.IsOpen) return;
                try
                {
                    _port.Open();
                    // Timeouts are set after Open because SetTimeouts skips closed ports.
                    // DiscardBuffers then drops any leftover bytes, so the first reply read
                    // belongs to the first command sent.
                    SetTimeouts(_timeOut, _timeOut);
                    DiscardBuffers();
                }
                catch (Exception ) { throw; }
            }
        }

        public void Close()
        {
            lock (_locker)
            {
                if (_port == null) return;
                else if (!_port.IsOpen) return;
                else
                {
                    try { _port.Close(); }
                    catch (Exception ) { throw; }
                }
            }
        }
        
        public void SetTimeouts(int readTimeout, int WriteTimeout)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;
                try
                {
                    _port.ReadTimeout = readTimeout;
                    _port.WriteTimeout = WriteTimeout;
                }
                catch (Exception) { throw; }
            }
        }

        public void Reset()
        {
            lock (_locker)
            {
                // Pulses DTR high then low and puts back the level found on entry, so a device
                // watching DTR sees one pulse while the line ends where it started.
                bool dtrWasOn = _port.DtrEnable;
                _port.DtrEnable = true;   // ON
                _port.DtrEnable = false;  // OFF
                _port.DtrEnable = dtrWasOn;
            }
        }

        public void DiscardBuffers()
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;
                try
                {
                    _port.DiscardInBuffer();    // Port should be ON
                    _port.DiscardOutBuffer();   // Port should be ON
                }
                catch (Exception)
                {
                    this.Close();
                    throw;
                }
            }
        }

        public void Write(string message)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;
                try
                {
                    _port.Write(message);
                    _port.BaseStream.Flush();
                    // After Flush, any byte still waiting in the output buffer counts as a failed
                    // write; the thrown exception reaches the catch below, which closes the port.
                    if (_port.BytesToWrite > 0)
                    {
                        throw new Exception(string.Format("SerPort: Error writing message {0} to port {1}\n", message, _port.PortName));
                    }
                }

                catch (Exception)
                {
                    this.Close();
                    throw;
                }
            }
        }

        public void WriteLine(string message)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return;
                try
                {
                    // SerialPort.WriteLine appends the port's NewLine string to the message.
                    _port.WriteLine(message);

                    _port.BaseStream.Flush();
                    if (_port.BytesToWrite > 0)
                    {
                        throw new Exception(string.Format("SerPort: Error writing message {0} to port {1}\n", message, _port.PortName));
                    } 
                }
                catch (Exception)
                {
                    this.Close();
                    throw;
				}
            }
        }

        public int Available()
        {
            lock (_locker)
            {
                // -1 marks a closed port, distinct from 0 bytes waiting.
                if (!_port.IsOpen) return -1;
                return _port.BytesToRead;
            }
        }

        public string ReadTo(string stopValue)
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return String.Empty;
                try { return _port.ReadTo(stopValue); }
                catch (Exception )
                {
                    this.Close();
                    throw;
                }
            }
        }

        public string ReadLine()
        {
            string str = String.Empty;
            lock (_locker)
            {
                if(_port.IsOpen)
				{
					try
					{
						// Blocks until NewLine arrives or the read timeout passes; a timeout
						// throws and so closes the port.
						str = _port.ReadLine();
					}
					catch(Exception)
					{
						this.Close();
						throw;
					}
				}
            }
            return str;
        }

        public int ReadByte()
        {
            lock (_locker)
            {
                // Gives -1 for a closed port, the same marker Available uses.
                if (!_port.IsOpen) return -1;
                try { return _port.ReadByte(); }
                catch (Exception )
                {
                    this.Close();
                    throw;
                }
            }
        }

        public string ReadExisting()
        {
            lock (_locker)
            {
                if (!_port.IsOpen) return String.Empty;
                // Returns only what is already buffered, without waiting. This is why the Cyrotix
                // probe sleeps before reading.
                try { return _port.ReadExisting(); }
                catch (Exception) { this.Close(); throw; }
            }
        }

        // END SerPort functions **********************************************


        // ********************************************************************
        // checkForAVRConnection()
        // ********************************************************************
        public void checkForAVRConnection()
        {
            lock (_locker)
            {
                // Cleared first, so any early return or exception leaves the flag false.
                _isAVRConnection = false;
                // Records the state on entry; every exit path closes the port only if this probe
                // opened it.
                bool portIsOpen = IsOpen;
                try
                {
                    if (!portIsOpen)
                    {
                        Open();
                        if (!IsOpen) { return; }
                        // Only a port opened by this probe gets the 5000 ms wait and one throwaway
                        // exchange, whose errors are ignored.
                        System.Threading.Thread.Sleep(5000);

                        // check for full printout from Board (after initialisation for about 5 seconds)
                        try
                        {
                            // If this exchange fails, the port is already closed. The next
                            // WriteLine then does nothing and ReadLine returns an empty string, so
                            // int.Parse throws and the flag stays false.
                            WriteLine(_cmdGet); // make sure things are clean
                            ReadLine();
                        }
                        catch (Exception) { }
                    }

                    WriteLine(_cmdGet); // make sure things are clean
                    string result = ReadLine();
                    // A reply holding '|' is taken as a status line, and the following line is
                    // read as the ID instead.
                    if (result.Contains("|"))
                    {
                        result = ReadLine(); // AVR informs about some useless status
                    }

                    // Closing before the checks means the range return below still leaves the port
                    // as found. Close returns at once on a closed port, so the catch may safely
                    // call it again.
                    if(!portIsOpen) { Close(); }
                    // int.Parse allows surrounding whitespace, so '42\r' gives 42 and passes. '0'
                    // and '10001' fail the range test, and 'abc' throws into the catch.
                    int id = int.Parse(result);                 // must be number
                    if (id <= 0 || id > 10000) { return; }  // must be in a certain range
                }

                catch (Exception)
                {
                    if (!portIsOpen) { Close(); }
                    return;
                }
                _isAVRConnection = true;
            }
        }

        // ********************************************************************
        // checkForSanyoConnection()
        // ********************************************************************
        public void checkForSanyoConnection()
        {
            lock (_locker)
            {
                _isSanyoConnection = false;
                bool portIsOpen = IsOpen;
                try
                {
                    if (!portIsOpen)
                    {
                        Open();
                        if (!IsOpen) { return; }
                    }
                    // Write rather than WriteLine, since the command already ends in a carriage
                    // return. ReadTo drops the terminating CR, so the reply is compared against
                    // the codes without it.
                    Write(_cmdCR0);
                    // The status code comes back up to CR; a timeout throws and the probe fails.
                    string result = ReadTo("\r");

                    // Restore port state
                    if(!portIsOpen) { Close(); }

                    // Only the status codes a Sanyo/Panasonic/Canon projector gives count.
                    if(!MIBELIASanyoConnection.StatusCodes.Contains(result)) { return; }
                }

                catch (Exception)
                {
                    if (!portIsOpen) { Close(); }
                    return;
                }
                _isSanyoConnection = true;
            }
        }
        // ********************************************************************
        // checkForVivitekConnection()
        // ********************************************************************
        public void checkForVivitekConnection()
        {
            lock (_locker)
            {
                _isVivitekConnection = false;
                bool portIsOpen = IsOpen;
                try
                {
                    if (!portIsOpen)
                    {
                        Open();
                        if (!IsOpen) { return; }
                    }
                    // Same pattern as the Sanyo probe: raw write, read up to CR, and a timeout
                    // lands in the catch as no match.
                    Write(_cmdOPSTATUS);
                    string result = ReadTo("\r");

                    // Restore port state
                    if(!portIsOpen) { Close(); }

                    // A Vivitek answers the operation query with "OP STATUS = n".
                    if(!result.Contains(_exOPSTATUS)) { return; }
                }

                catch (Exception)
                {
                    if (!portIsOpen) { Close(); }
                    return;
                }
                _isVivitekConnection = true;
            }
        }
        // ********************************************************************
        // checkForCyrotixConnection()
        // ********************************************************************
        public void checkForCyrotixConnection()
        {
            lock (_locker)
            {
                _isCyrotixConnection = false;
                bool portIsOpen = IsOpen;
                try
                {
                    if (!portIsOpen)
                    {
                        Open();
                        if (!IsOpen) { return; }
                    }
                    // This command has no terminator, and the reply is taken after a fixed 100 ms
                    // wait. A device slower than that leaves an empty or partial string, and the
                    // probe fails.
                    Write(_cmdPWR);
                    System.Threading.Thread.Sleep(100); // wait
                    
                    // Check for output
                    string result = ReadExisting();

                    // Restore port state
                    if(!portIsOpen) { Close(); }

                    // Contains is a substring test, so the prefix may sit anywhere in whatever
                    // bytes arrived.
                    if(!result.Contains(_exPWR)) { return; }
                    
                }

                catch (Exception)
                {
                    if (!portIsOpen) { Close(); }
                    return;
                }
                // Reached only when no return inside the try was hit.
                _isCyrotixConnection = true;
            }
        }
        
    }
}
