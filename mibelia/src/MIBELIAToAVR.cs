/*
 * Links a TCP command interface to serial AVR boards. The constructor builds one serial connection
 * per port, taken from the config file or from autodetection, and starts a TcpServer. The server's
 * nested handler gathers received text into a command and passes it to processCommand.
 * processCommand maps single-byte key codes to text commands and starts one thread per connection.
 * Each thread meets the others at two shared barriers, writes the command, reads the reply and
 * stores a port/answer pair; the handler then fetches the pairs through getAnswers and writes them
 * back to the client. Connect must be called to open the ports that setupConnections only
 * constructs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Text;



namespace mibelia
{
    class MIBELIAToAVR
    {
        // data
        private static readonly object _locker = new object();
        /// <summary>
        /// Only values 1 (ports from the config file) and 2 (autodetected ports) build connections
        /// in the constructor; any other value leaves the module with an empty connection list.
        /// </summary>
        private int _communicationMethod;                           // comes from config file: off, serial, video, ...
        /// <summary>
        /// UpdateAVRPortList keeps this list in step with _connections and computes the added and
        /// removed ports against it.
        /// </summary>
        private List<String> _currentAVRPorts;                      // current list of autodetected AVR devices
        private int _portSpeed;                                     // serial port speed in bit/s
        private int _timeout;                                       // milliseconds
        /// <summary>
        /// setupConnections replaces this list as a whole. The thread count and both barrier sizes
        /// in processCommand are taken from its count.
        /// </summary>
        private List<MIBELIAComConnection> _connections = new List<MIBELIAComConnection>();

        /// <summary>
        /// Set to true by setupConnections; while it is false the worker threads skip both
        /// barriers.
        /// </summary>
        private bool _syncOnBarriers;
        /// <summary>
        /// Static, so all instances share the barriers. processCommand recreates them for each
        /// command with one participant per connection, so each worker must reach both waits once
        /// per command or the others stay blocked.
        /// </summary>
        private static Barrier _barrierStart;
        private static Barrier _barrierEnd;
        /// <summary>
        /// Static as well; it holds the workers of the last command so that Stop and Disconnect can
        /// abort them.
        /// </summary>
        private static List<Thread> threadList = new List<Thread>();
        private appendToLogFunc _logFunc;
        /// <summary>
        /// Worker threads add to this list under _locker, and processCommand clears it at the start
        /// of each command; getAnswers hands out this same list.
        /// </summary>
        private List<Tuple<String, String>> _answers = new List<Tuple<String, String>>();


        // network
        private String _localIP;
        private int _localTCPPort;
        private TcpServer _tcpServer;
        TCPHandler _tcpHandler;


        // constructor
        public MIBELIAToAVR(MIBELIAConfiguration mibeliaConfig, appendToLogFunc logFunc)
        {
            // copy configuration and log settings
            _logFunc = logFunc;
            _portSpeed = mibeliaConfig.AVRPortSpeed;
            _timeout = mibeliaConfig.AVRTimeOut;
            _communicationMethod = mibeliaConfig.AVRCommunicationMethod;
            _localIP = mibeliaConfig.LocalIP;
            _localTCPPort = mibeliaConfig.LocalArduinoPort;
            




            // initialize AVR Com
            switch (_communicationMethod)
            {
                case 1:     // from config file
                case 2:     // dynamically detected
                    _logFunc("Initializing the AVR communication to VRWall projectors ...\n");

                    // The two methods differ only in where the port names come from. The names are
                    // copied into a new list, so later edits by UpdateAVRPortList leave the
                    // configuration's list unchanged.
                    if (_communicationMethod == 1)
                    {
                        _currentAVRPorts = new List<string>(mibeliaConfig.AVRPorts);
                        logStringList("\tAVRCommunicationMethod = 1 --> using AVR port(s) from config file: ",
                            _currentAVRPorts);
                        // Builds the connections without opening them; Connect opens them later.
                        setupConnections();
                        
                        _logFunc("Initializing the AVR communication to VRWall projectors is complete.\n");
                    }

                    else
                    {
                        _currentAVRPorts = new List<string>(mibeliaConfig.DynamicAVRPorts);
                        logStringList("\tAVRCommunication Method = 2 --> using autodetected AVR port(s): ",
                            _currentAVRPorts);
                        setupConnections();

                        _logFunc("Initializing the AVR communication to VRWall projectors is complete.\n");
                    }
                    break;


                // With no connections, processCommand still runs but starts no threads and
                // collects no answers, so the handler sends nothing back.
                default:    // non-supported method
                    _logFunc("The AVR communication module is disabled.\n");
                    break;
            }

            // open TCP interface
            _tcpHandler = new TCPHandler();
            // processCommand and getAnswers are handed over as delegates; for each complete
            // command the handler calls them in that order.
            _tcpServer = new TcpServer(_tcpHandler, _localIP, _localTCPPort, 1, this.processCommand, this.getAnswers, _logFunc);

            // start TCP interface
            if (!_tcpServer.Start())
            {
                // If the server cannot start, Stop closes any serial connections built above.
                Stop();
            }

        }   // end constructor


        // destructor
        ~MIBELIAToAVR()
        {
        }




        /// <summary>
        /// Gives each port a connection at the configured speed and timeout, with 8 data bits, no
        /// parity and one stop bit; nothing is opened here.
        /// </summary>
        private void setupConnections()
        {
            lock (_locker)
            {
                _connections = new List<MIBELIAComConnection>();

                for (int i = 0; i < _currentAVRPorts.Count; i++)
                {
                    _connections.Add(new MIBELIAComConnection(
                        _currentAVRPorts[i],
                        _portSpeed,
                        _logFunc,
                        _timeout,
                        Parity.None,
                        8,
                        StopBits.One
                    ));
                }
                _syncOnBarriers = true;
            }
        }   // end setupConnections


        /// <summary>
        /// Aborts the worker threads of the last command and closes every connection; Disconnect
        /// takes the same steps.
        /// </summary>
        public void Stop()
        {
            // abort all working threads
            foreach (Thread t in threadList)
            {
                t.Abort();
            }

            // close connections
            foreach (MIBELIAComConnection conn in _connections)
            {
                conn.Close();
            }
        }   // end Stop


        // update Beamer Port List when new devices are plugged in/detected by software
        public void UpdateAVRPortList(List<string> newPortList)
        {
            // Holding _locker keeps processCommand from building its threads over lists that are
            // being changed.
            lock (_locker)
            {
                logStringList("Updating the serial connection(s)\n\t --> current port(s): ", _currentAVRPorts);
                logStringList("\t --> new autodetected AVR port(s): ", newPortList);

                // calculate difference of the two lists
                List<String> removedPorts = _currentAVRPorts.Except(newPortList).ToList();

                // close all removed connections
                foreach (var port in removedPorts)
                {
                    // Except yields distinct entries. With current ports COM3, COM4 and new ports
                    // COM4, COM5, this loop handles only COM3.
                    _logFunc(String.Format("\t - {0}\n", port));

                    // remove port from list
                    _currentAVRPorts.Remove(port);

                    //close if open
                    int entryToRemove = -1;
                    // The scan keeps the last matching index, so one connection per port name is
                    // closed and removed.
                    for (int i = 0; i < _connections.Count; i++)
                    {
                        if (_connections[i].port == port)
                        {
                            entryToRemove = i;
                        }
                    }
                    if (entryToRemove >= 0)
                    {
                        _connections[entryToRemove].Close();
                        _connections.Remove(_connections[entryToRemove]);
                    }
                }

                // open new conncections
                List<string> addedPorts = newPortList.Except(_currentAVRPorts).ToList();
                // This difference is computed after the removals, so in the example above it
                // yields COM5. Unlike in setupConnections, the new connection is opened at once.
                foreach (var port in addedPorts)
                {
                    _logFunc(String.Format("\t + {0}\n", port));

                    //open new connection
                    _currentAVRPorts.Add(port);
                    var newConnection = new MIBELIAComConnection(port, _portSpeed, _logFunc, _timeout, Parity.None, 8, StopBits.One);
                    newConnection.Open();
                    _connections.Add(newConnection);
                }
                _logFunc("Updating the serial connection(s) ist complete.\n");
            }   // end lock
        }   // end UpdateAVRPortList


        /// <summary>
        /// Opens every connection built by setupConnections; ports added by UpdateAVRPortList are
        /// already open.
        /// </summary>
        public void Connect()
        {
            foreach (MIBELIAComConnection conn in _connections)
            {
                conn.Open();
            }
        }   // end Connect

        public void Disconnect()
        {
            if (threadList.Count > 0)
            {
                foreach (Thread t in threadList)
                {
                    t.Abort();
                }
            }
            foreach (MIBELIAComConnection conn in _connections)
            {
                conn.Close();
            }
        }   // end Disconnect

        /// <summary>
        /// Trims only trailing CR and LF, so "get ID\r\n" becomes "get ID" while leading line ends
        /// stay. Null or empty input gives an empty string.
        /// </summary>
        private String TrimString(String s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return String.Empty;
            }

            var charsToTrim = new char[2] { '\r', '\n' };

            s = s.TrimEnd(charsToTrim);
            return s;
        }

        /// <summary>
        /// Runs on its own thread for one board and stores exactly one port/answer pair for the
        /// command.
        /// </summary>
        private void processCommandSingle(MIBELIAComConnection conn, String command)
        {

            if (conn == null || String.IsNullOrEmpty(command))
            {
                return;
            }

            // Starts as ERR, so a board whose write or first read throws is still recorded with
            // ERR.
            String answer = "ERR";
            String log = String.Empty;

            try
            {
                log = log + String.Format("\t{0}: {1} -->  ", conn.port, command);

                // let all threads run together one command after another
                if (_syncOnBarriers)
                {
                    // The start barrier releases only when the thread of each connection has
                    // arrived, so no board is written to before all threads are ready.
                    _barrierStart.SignalAndWait();     // first wait here
                }

                // Every command gets a trailing carriage return before it is written.
                command = command + "\r";    
                conn.WriteLine(command);

                answer = conn.ReadLine();

                // If the first line read contains "|", a second line is read and taken as the
                // answer instead.
                if (answer.Contains("|"))       // projector prompt is an echoed "|"
                {
                    answer = conn.ReadLine();
                }

                // A null or empty reply is stored as ERR; any other reply loses its trailing line
                // ends.
                if (String.IsNullOrEmpty(answer))
                {
                    answer = "ERR";
                }
                else
                {
                    answer = TrimString(answer);
                }

                log = log + String.Format("{0}\n", answer);

            }
            catch (Exception e)
            {
                log = log + String.Format("\tException: {0}\n", e.Message);
            }

            // update list, with ERR for a board that did not answer
            lock (_locker)
            {
                // Each thread adds one pair here, so after a command _answers holds one entry per
                // started thread.
                _answers.Add(new Tuple<string, string>(conn.port, answer));
            }

            _logFunc(log);              // prevent interleaved text cases


            if (_syncOnBarriers)        // do nothing if only one thread/connection is open
            {
                // The end barrier keeps each thread waiting until all of them have stored their
                // answer and logged their line.
                _barrierEnd.SignalAndWait();   // second wait here
            }

        }   // end processCommandSingle


        /// <summary>
        /// Runs the program hidden only if the file exists. The loop calls WaitForExit(1000) while
        /// i counts from 0 to 30, which gives up to 31 one-second waits before Kill; a program that
        /// exits in time has its Process object closed.
        /// </summary>
        private void StartProcess(string fn, string args)
        {
            if (File.Exists(fn))
            {
                Process process = new Process();
                process.StartInfo.FileName = fn;
                process.StartInfo.Arguments = args;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                for (int i = 0; !process.WaitForExit(1000) && i < 30; i++) ;
                if (!process.HasExited)
                {
                    process.Kill();
                }
                else process.Close();
            }
        }   // end startProcess


        public void processCommand(String command)
        {

            // The lock is held while answers are cleared, the command is mapped and the threads
            // are started. It is released before the joins because each worker needs _locker to
            // add its answer.
            lock (_locker)
            {
                _answers.Clear();
                // a lone LF is the LAMP off key, not a line end
                if (command != "\n")
                {
                    command = TrimString(command);
                }
                // A command made only of CR and LF characters is empty after trimming. It is
                // dropped with no threads started, so the client gets no answers.
                if (String.IsNullOrEmpty(command))
                {
                    return;
                }

                // map single byte commands to ID commands
                if (command.Length == 1)
                {
                    // Example: a received byte 11 becomes "LAMP status", and each board then
                    // receives "LAMP status\r". Codes without a case below keep their single
                    // character.
                    switch (command[0])     // <rs232_handler cmd_page="avr">
                    {
                        case (char)0:       //   <page_JSON arduino_cmd="POWER">
                            break;          // switch off old existing behavior
                                            //   </page_JSON>

                        case (char)13:      //   <page_JSON arduino_cmd="HOLD">
                            break;          // switch off old existing behavior
                                            //   </page_JSON>

                        case (char)32:      //   <page_JSON cyrotix_key="space">
                            command = "get ID";
                            break;          //   </page_JSON>

                        case (char)1:       //   <page_JSON cyrotix_key="a">
                            command = "get COLORS";
                            break;          //   </page_JSON>

                        case (char)2:       //   <page_JSON cyrotix_key="b">
                            command = "get RED";
                            break;          //   </page_JSON>

                        case (char)3:       //   <page_JSON cyrotix_key="c">
                            command = "get GREEN";
                            break;          //   </page_JSON>

                        case (char)4:       //   <page_JSON cyrotix_key="d">
                            command = "get BLUE";
                            break;          //   </page_JSON>

                        case (char)5:       //   <page_JSON cyrotix_key="e">
                            command = "get WHITE";
                            break;          //   </page_JSON>

                        case (char)6:       //   <page_JSON cyrotix_key="f">
                            command = "LED on";
                            break;          //   </page_JSON>

                        case (char)7:       //   <page_JSON cyrotix_key="g">
                            command = "LED off";
                            break;          //   </page_JSON>

                        case (char)8:       //   <page_JSON cyrotix_key="h">
                            command = "LED status";
                            break;          //   </page_JSON>

                        case (char)9:       //   <page_JSON cyrotix_key="i">
                            command = "LAMP on";
                            break;          //   </page_JSON>

                        case (char)10:      //   <page_JSON cyrotix_key="j">
                            command = "LAMP off";
                            break;          //   </page_JSON>

                        case (char)11:      //   <page_JSON cyrotix_key="k">
                            command = "LAMP status";
                            break;          //   </page_JSON>

                        case (char)12:      //   <page_JSON cyrotix_key="l">
                            command = "LAMP timer";
                            break;          // </rs232_handler>
                    }
                } // end single byte commands


                _logFunc(String.Format("Received command: {0}\n", command));
                threadList = new List<Thread>();
                // Both barriers are sized before any thread starts, with one participant per
                // connection.
                _barrierStart = new Barrier(_connections.Count);
                _barrierEnd = new Barrier(_connections.Count);

                int threadCounter = 0;
                foreach (var conn in _connections)
                {
                    try
                    {
                        MIBELIAComConnection local_conn = conn;
                        // Copying into local_conn gives each thread its own connection. command
                        // does not change after this point, so all threads send the same text.
                        Thread thread = new Thread(() => processCommandSingle(local_conn, command));
                        threadList.Add(thread);
                        threadList[threadCounter].Start();
                        threadCounter++;
                    }
                    catch (Exception e)
                    {
                        _logFunc(String.Format("FAILED with "));
                        _logFunc(String.Format("{0}: Exception: {1}\n", conn.port, e.Message));
                    }
                }
            }   // end lock

            // Waits for every started worker, so when processCommand returns, _answers is complete
            // and getAnswers can be called.
            foreach (Thread t in threadList)
            {
                t.Join();
            }

        }   // end processCommand


        /// <summary>
        /// Returns the list itself rather than a copy; the handler reads it right after
        /// processCommand returns.
        /// </summary>
        public List<Tuple<String, String>> getAnswers()
        {
            return _answers;

        }   // end getAnswers


        /// <summary>
        /// Logs the header followed by the entries separated by spaces. For an empty list it logs
        /// only a NONE line, and the header is not printed.
        /// </summary>
        private void logStringList(String header, List<String> list)
        {
            if (list.Count > 0)
            {
                _logFunc(header);

                foreach (String s in list)
                {
                    _logFunc(String.Format("{0} ", s));
                }
                _logFunc("\n");
            }

            else
            {
                _logFunc("  --> NONE. \n\n");
            }

        }   // end logStringList



        
        // -----------------------------------------------
        // TCPHandler subclass
        // -----------------------------------------------
        class TCPHandler : TcpConnectionHandler
        {

            // clone
            public override Object Clone()
            {
                // Each clone is a new handler with its own receive buffer.
                return new TCPHandler();
            }   // end Clone


            //  parameters
            private int _bufferSize = 1024;

            // data
            private String _receivedStr;
            private List<String> _answers;

            // constructor
            public TCPHandler() : base() { }

            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                // Clears the buffer for each accepted connection, so leftover text is not joined
                // to new input.
                _answers = new List<String>();
                _receivedStr = "";
            }   // end OnAcceptConnection


            public override void OnReceiveData(TCPConnectionState conn,
                                            processCommandDelegate processFunc,
                                            getAnswersDelegate getAnswersFunc,
                                            appendToLogFunc _logFunc)
            {

                // read all data
                byte[] data = new byte[_bufferSize];
                // Reads for as long as the connection reports available data.
                while (conn.AvailableData > 0)
                {
                    int bytes = conn.Read(data, 0, _bufferSize);

                    if (bytes > 0)  // wait until conn is closed
                    {

                        // update received buffer
                        _receivedStr += Encoding.UTF8.GetString(data, 0, bytes);

                        // A command counts as complete when the buffer is one character long (a
                        // key code) or contains CR or LF; otherwise the text waits for the next
                        // read. Example: "LED on" waits, and a later "\r" passes "LED on\r" to
                        // processFunc, which trims it.
                        if ( (_receivedStr.Length == 1) ||
                            (_receivedStr.IndexOf("\r") >= 0) ||
                            (_receivedStr.IndexOf("\n") >= 0) ) 
                        {
                            // call command processor
                            processFunc(_receivedStr);

                            // get answers
                            List<Tuple<String,String>> answers = getAnswersFunc();

                            if (answers.Count > 0)
                            {

                                // send answers as UTF8 (convert to wchar to be able to transfer paths)
                                try
                                {
                                    _logFunc(String.Format("sending {0} answers: ", answers.Count));
                                    // The count is cast to a byte and sent as decimal text with no
                                    // separator: 3 answers send "3", then "port:answer " for each
                                    // pair.
                                    byte ansLen = (byte)answers.Count;
                                    conn.Write(Encoding.UTF8.GetBytes(ansLen.ToString()), 0, ansLen.ToString().Length);

                                    foreach (var tuple in answers)
                                    {
                                        String line = String.Format("{0}:{1} ", tuple.Item1, tuple.Item2);
                                        _logFunc(line);
                                        char[] chArr = line.ToCharArray();
                                        // The byte count comes from GetByteCount, so lines with
                                        // non-ASCII characters are written in full.
                                        conn.Write(Encoding.UTF8.GetBytes(chArr), 0, Encoding.UTF8.GetByteCount(chArr));
                                    }
                                    _logFunc(String.Format("\n"));

                                    // end connection with \n\r
                                    conn.WriteByte(10);
                                    // The reply ends with LF followed by CR.
                                    conn.WriteByte(13);

                                }   // end try to access TCP stream
                                
                                catch (Exception e)
                                {
                                    _logFunc(String.Format("TCP server is unable to write to stream {0}:{1} --> {2}\n",
                                        conn._server.LocalIPAddress, conn._server.LocalPort, e.Message));
                                }
                                

                            }   // end if answer(s) available

                            // reset buffer: only a whole command leaves it, a part waits for the rest
                            _receivedStr = "";

                        }   // end known command received


                    }   // end if data received

                    else
                    {
                        // A read that returns no bytes is treated as the end of the connection.
                        conn.EndConnection();
                    }

                }   // end while conn has data available



            }   // end OnReceiveData


            public override void OnDropConnection(TCPConnectionState conn)
            {
            }   // end OnDropConnection



        }       // end class TCPHandler

    }	// end class MIBELIAToAVR
}	// end namespace mibelia
