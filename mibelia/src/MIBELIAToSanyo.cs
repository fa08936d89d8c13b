/*
 * Links a TCP command interface to projectors reached over serial ports or over IP, with one
 * MIBELIASanyoConnection per projector. The nested handler gathers received text until it is a
 * single key byte or contains '!', then calls processCommand. processCommand maps key bytes to
 * space-joined command lists from the configuration and starts one thread per connection. Each
 * thread splits the sequence on spaces. For each command it waits at the shared start barrier,
 * opens its connection, writes, reads, closes the connection and records a port/answer pair before
 * the end barrier. The handler then fetches the pairs through getAnswers and writes them back to
 * the client.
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
    public class MIBELIAToSanyo
    {
        // data
        private static readonly object _locker = new object();
        /// <summary>
        /// Set only for communication method 0; UpdateSanyoPortList computes the added and removed
        /// ports against it.
        /// </summary>
        private List<String> _currentBeamerSerialPorts;             // current list of autodetected beamer serial devices
        /// <summary>
        /// Built by setupConnections or by the IP branch of the constructor. The thread count and
        /// barrier sizes in processCommand come from its count.
        /// </summary>
        private List<MIBELIASanyoConnection> _connections = new List<MIBELIASanyoConnection>();

        /// <summary>
        /// When false, as for method 1, the worker threads skip both barriers and each projector
        /// runs its sequence at its own pace.
        /// </summary>
        private bool _syncOnBarriers;
        /// <summary>
        /// Static and shared by all instances; processCommand recreates both barriers for each
        /// command with one participant per connection.
        /// </summary>
        private static Barrier _barrierStart;
        private static Barrier _barrierEnd;
        private static List<Thread> threadList = new List<Thread>();
        private appendToLogFunc _logFunc;
        /// <summary>
        /// Workers add to this list under _locker, one pair per command per connection;
        /// processCommand clears it first.
        /// </summary>
        private List<Tuple<String, String>> _answers = new List<Tuple<String, String>>();

        // network
        TcpServer _tcpServer;
        TCPHandler _tcpHandler;
        /// <summary>
        /// Kept for the serial speed and for the command lists looked up when key bytes are mapped.
        /// </summary>
        MIBELIAConfiguration _mibeliaConfig;

        /// <summary>
        /// Builds one serial connection per port at the configured speed, with 8 data bits, no
        /// parity and one stop bit. The connections are opened later, once per command, by the
        /// worker threads.
        /// </summary>
        private void setupConnections()
        {

            lock (_locker)
            {
                _connections = new List<MIBELIASanyoConnection>();

                foreach (string port in _currentBeamerSerialPorts)
                {
                    _connections.Add(new MIBELIASanyoConnection(
                        _logFunc,
                        port,
                        5000,   // timeout
                        true,
                        _mibeliaConfig.SerialSpeed,
                        Parity.None,
                        8,
                        StopBits.One
                    ));

                }
                _syncOnBarriers = true;
            }

        }   // end setupConnections



        public MIBELIAToSanyo(MIBELIAConfiguration mibeliaConfig,
                            appendToLogFunc logFunc)
        {

            // copy configuration and log settings
            _logFunc = logFunc;
            _mibeliaConfig = mibeliaConfig;


            // initialize beamer Com


            switch (_mibeliaConfig.CommunicationMethod)
            {


                // Method 0 uses the autodetected serial ports and runs the projectors in step on
                // the barriers.
                case 0:     // autodetected serial projectors
                    _logFunc("Initializing the communication to VRWall projectors ...\n");
                    _currentBeamerSerialPorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);
                    logStringList("\tCyrotixCommunication Method = 1 --> using autodetected projector port(s): ", _currentBeamerSerialPorts);
                    setupConnections();
                    _logFunc("Initializing the communication to VRWall projectors is complete.\n");
                    _syncOnBarriers = true;
                    break;

                // Methods 1 and 2 both build one IP connection per configured address, all on the
                // same TCP port and with the stream timeout. They differ only in barrier use: off
                // for 1, on for 2.
                case 1:     // communicate via IP
                case 2:     // dynamically detected projectors
                    _logFunc("Initializing the IP communication to VRWall version 1 projectors...\n");


                    _connections = new List<MIBELIASanyoConnection>();
                    foreach (var beamerIP in mibeliaConfig.BeamerIPs)
                    {
                        _connections.Add(
                            new MIBELIASanyoConnection(_logFunc, _mibeliaConfig.BeamerTCPPort,
                                                beamerIP, true, _mibeliaConfig.StreamTimeout));
                    }

                    _syncOnBarriers = false;
                    if (_mibeliaConfig.CommunicationMethod == 1)
                    {
                        _syncOnBarriers = false;
                    }

                    else
                    {
                        _syncOnBarriers = true;
                    }


                    _logFunc("Initializing the communication to VRWall projectors is complete.\n");
                    break;


                // Any other method leaves _connections empty, so commands start no threads and
                // produce no answers.
                default:    // non-supported method
                    _logFunc("The projector communication module is disabled.\n");
                    break;

            }



            // open TCP interface
            _tcpHandler = new TCPHandler();
            // For each complete command the handler calls processCommand and then getAnswers.
            _tcpServer = new TcpServer(_tcpHandler,
                _mibeliaConfig.LocalIP, _mibeliaConfig.LocalPort,
                1,
                this.processCommand, this.getAnswers, _logFunc);

            // start TCP interface
            if (!_tcpServer.Start())
            {
                // If the server fails to start, Stop closes the connections built above.
                Stop();
            }

        }   // end constructor



        // destructor
        ~MIBELIAToSanyo()
        {


        }



        /// <summary>
        /// Aborts the worker threads of the last command and closes every connection, the same
        /// steps Disconnect takes.
        /// </summary>
        public void Stop()
        {
            // abort all working threads
            foreach (Thread t in threadList)
            {
                t.Abort();
            }

            // close connections
            foreach (MIBELIASanyoConnection conn in _connections)
            {
                conn.Close();
            }
        }   // end Stop



        // update Beamer Port List when new devices are plugged in/detected by software
        public void UpdateSanyoPortList(List<string> newPortList)
        {
            // The lock keeps processCommand from building threads over a list that is being
            // changed.
            lock (_locker)
            {
                logStringList("Updating the serial connection(s)\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logStringList("\t --> new autodetected projector port(s): ", newPortList);

                // calculate difference of the two lists
                List<String> removedPorts = _currentBeamerSerialPorts.Except(newPortList).ToList();


                // close all removed connections
                foreach (var port in removedPorts)
                {
                    // With current ports COM3, COM4 and new ports COM4, COM5, Except yields COM3
                    // here and COM5 in the second loop, because the added ports are computed after
                    // the removals.
                    _logFunc(String.Format("\t - {0}\n", port));

                    // remove port from list
                    _currentBeamerSerialPorts.Remove(port);

                    //close if open
                    int entryToRemove = -1;
                    // Keeps the last matching index, so one connection per port name is closed and
                    // removed.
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
                List<string> addedPorts = newPortList.Except(_currentBeamerSerialPorts).ToList();
                foreach (var port in addedPorts)
                {
                    _logFunc(String.Format("\t + {0}\n", port));

                    //open new connection
                    _currentBeamerSerialPorts.Add(port);

                    // Uses the same settings as setupConnections, but this connection is opened at
                    // once.
                    var newConnection = new MIBELIASanyoConnection(_logFunc, port, 5000, true, _mibeliaConfig.SerialSpeed, Parity.None, 8, StopBits.One);

                    newConnection.Open();
                    _connections.Add(newConnection);
                }

                _logFunc("Updating the serial connection(s) ist complete.\n");
            }   // end lock
        }   // end UpdateSanyoPortList



        /// <summary>
        /// Logs the header followed by the entries separated by spaces. An empty list logs only a
        /// NONE line, without the header.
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




        /// <summary>
        /// Opens each connection; the worker threads also open and close a connection around every
        /// single command.
        /// </summary>
        public void Connect()
        {
            foreach (MIBELIASanyoConnection conn in _connections)
            {
                conn.Open();
            }
        }


        public void Disconnect()
        {
            if (threadList.Count > 0)
            {
                foreach (Thread t in threadList)
                {
                    t.Abort();
                }
            }
            foreach (MIBELIASanyoConnection conn in _connections)
            {
                conn.Close();
            }
        }



        /// <summary>
        /// Trims CR and LF from both ends; null or empty input gives an empty string.
        /// </summary>
        private String TrimNewLine(String s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return String.Empty;
            }

            var charsToTrim = new char[2] { '\r', '\n' };

            s = s.Trim(charsToTrim);
            return s;
        }   // end TrimNewLine


        /// <summary>
        /// Trims both ends through TrimNewLine, then trims the end again, so "\r\nOK\r\n" becomes
        /// "OK".
        /// </summary>
        private String TrimAnswer(String s)
        {
            // first trim from start and end
            s = TrimNewLine(s);

            if (String.IsNullOrEmpty(s))
            {
                return String.Empty;
            }

            // trim from end only
            var charsToTrim = new char[2] { '\r', '\n' };
            s = s.TrimEnd(charsToTrim);
            return s;
        }   // end TrimAnswer



        /// <summary>
        /// Runs on its own thread for one connection. It splits the sequence on single spaces and
        /// sends each non-empty part in order, so "A  B" sends A and then B. All threads get the
        /// same sequence, so each passes the barriers the same number of times.
        /// </summary>
        private void processCommandSequenceSingle(MIBELIASanyoConnection conn, String commandSequence)
        {

            if (conn == null || String.IsNullOrEmpty(commandSequence))
            {
                return;
            }

            try
            {

                var commandSeparators = new char[1] { ' ' };
                var commands = commandSequence.Split(commandSeparators);

                foreach (var command in commands)
                {
                    if (!String.IsNullOrEmpty(command))
                    {
                        processSingleCommandSingleConnection(conn, command);
                    }
                }   // end loop over commandSequence

            }
            catch (Exception e)
            {
                // An exception here stops the remaining commands for this connection only; the
                // other threads carry on.
                _logFunc(String.Format("\t{0}: Exception: {1}\n", conn.port, e.Message));
            }

        }   // end processCommandSequenceSingle





        /// <summary>
        /// Sends one command on one connection and records exactly one answer for it.
        /// </summary>
        private void processSingleCommandSingleConnection(MIBELIASanyoConnection conn, String command)
        {

            if (conn == null || String.IsNullOrEmpty(command))
            {
                return;
            }

            // send command and read answer
            String answer = "ERR";
            String log = String.Empty;

            try
            {
                log = log + String.Format("\t{0}: {1} -->  ", conn.port, command);

                // let all threads run together one command after another
                if (_syncOnBarriers)
                {
                    // Released only when the thread of each connection has arrived for this
                    // command, so step n of the sequence starts on all projectors together. A
                    // sequence of 3 commands on 4 projectors passes each barrier 3 times with 4
                    // participants.
                    _barrierStart.SignalAndWait();     // first wait here
                }

                // open connection, after the first wait: a port that fails to open answers ERR
                // and still reaches the second wait
                conn.Open();

                // CR LF is added unless the command already ends with it: "X" is sent as "X\r\n",
                // and "X\r\n" is sent unchanged.
                if ( !command.EndsWith("\r\n") ) {
                    command = command + "\r\n";
                }
                conn.Write(command);
                answer = conn.Read();

                // A null or empty reply is stored as ERR; otherwise the line ends around it are
                // removed.
                if (String.IsNullOrEmpty(answer))
                {
                    answer = "ERR";
                }
                else
                {
                    answer = TrimAnswer(answer);
                }

                log = log + String.Format("{0}\n", answer);


            }
            catch (Exception e)
            {
                log = log + String.Format("\tException: {0}\n", e.Message);
            }

            finally
            {
                // update TCP answers list
                lock (_locker)
                {
                    // Because this runs in finally, the pair is added and the connection closed
                    // even after an exception. With 4 projectors and 3 commands, _answers ends
                    // with 12 pairs.
                    _answers.Add(new Tuple<string, string>(conn.port, answer));
                }

                conn.Close();
            }

            _logFunc(log);              // prevent interleaved text cases

            if (_syncOnBarriers)        // do nothing if only one thread/connection is open
            {
                // Holds each thread until all have stored their answer and closed their connection
                // for this command.
                _barrierEnd.SignalAndWait();   // second wait here
            }

        }   // end processSingleCommandSingleConnection



        /// <summary>
        /// Runs the program hidden only if the file exists. WaitForExit(1000) is called while i
        /// counts from 0 to 30, which gives up to 31 one-second waits before Kill; a program that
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


            // The lock covers clearing, mapping and thread start. It is released before the joins
            // because the workers need _locker to add their answers.
            lock (_locker)
            {
                _answers.Clear();
                // a lone CR is the UNHOLD key, not a line end
                if (command != "\r")
                {
                    command = TrimNewLine(command);
                }
                // If trimming leaves nothing, no thread starts and _answers stays empty, so the
                // handler sends no reply.
                if (String.IsNullOrEmpty(command))
                {
                    return;
                }


                // map single byte commands to their VP text command equivalents
                if (command.Length == 1)
                {
                    // Example: byte 60 becomes the entries of CmdsSTATUSREAD joined by spaces; if
                    // that list has two entries, each thread splits them apart again and sends
                    // them one after another. Code 204 and codes without a case are passed on as
                    // the single character.
                    switch (command[0])     // <rs232_handler cmd_page="avr">
                    {
                        case (char)0:       //   <page_JSON arduino_cmd="POWER">
                            command = String.Join(" ", _mibeliaConfig.CmdsPOWERON);
                            break;
                     
                        case (char)1:       //   <page_JSON arduino_cmd="POWER">
                            command = String.Join(" ", _mibeliaConfig.CmdsPOWEROFF);
                            break;

                        case (char)4:       //   <page_JSON arduino_cmd="HDMI">
                            command = String.Join(" ", _mibeliaConfig.CmdsHDMI);
                            break;

                        case (char)12:      //   <page_JSON arduino_cmd="HOLD">
                            command = String.Join(" ", _mibeliaConfig.CmdsBLANK);
                            break;          

                        case (char)13:      //   <page_JSON arduino_cmd="UNHOLD">
                            command = String.Join(" ", _mibeliaConfig.CmdsUNBLANK);
                            break;          

                        case (char)14:      //   <page_JSON arduino_cmd="POWEROFF">
                            command = String.Join(" ", _mibeliaConfig.CmdsPOWEROFF);
                            break;          

                        case (char)18:      //   <page_JSON arduino_cmd="VRWALL">
                            command = String.Join(" ", _mibeliaConfig.CmdsIMAGEREAL);
                            break;          

                        case (char)60:      //   <page_JSON arduino_cmd="STATUSREAD">
                            command = String.Join(" ", _mibeliaConfig.CmdsSTATUSREAD);
                            break;


                        case (char)204:      //   <page_JSON LampModeOff>
                            // currently useless, so skip it
                            break;          //   </page_JSON>

                        case (char)200:      //   <page_JSON MonoDynamic>
                            command = String.Join(" ", _mibeliaConfig.CmdsMONODYNAMIC);
                            break;          //   </page_JSON>

                        case (char)160:      //   <page_JSON LampModeNormal>
                            command = String.Join(" ", _mibeliaConfig.CmdsLAMPMODENORMAL);
                            break;          //   </page_JSON>

                        case (char)170:      //   <page_JSON stereoActive3DOn>
                            command = String.Join(" ", _mibeliaConfig.Cmds3DON);
                            break;          //   </page_JSON>

                        case (char)171:      //  <page_JSON StereoActive3D NVIDIA>
                            command = String.Join(" ", _mibeliaConfig.Cmds3DNVIDIA);
                            break;          //  </page_JSON>

                        case (char)172:      //   <page_JSON stereoActive3DOff>
                            command = String.Join(" ", _mibeliaConfig.Cmds3DOFF);
                            break;          //   </page_JSON>

                        case (char)201:      //   <page_JSON StereoReal>
                            command = String.Join(" ", _mibeliaConfig.CmdsSTEREOREAL);
                            break;         //   </page_JSON>

                        case (char)202:     //   <page_JSON StereoDynamic>
                            command = String.Join(" ", _mibeliaConfig.CmdsSTEREODYNAMIC);
                            break;          //   </page_JSON>

                        case (char)203:     //   <page_JSON MonoReal DeviceImage="image_MonoReal.png">
                            command = String.Join(" ", _mibeliaConfig.CmdsMONOREAL);
                            break;          // </rs232_handler>

                        default:
                            // no conversion
                            break;

                    }   // end single character command conversion
                }   // end single byte commands if
                



                _logFunc(String.Format("Received command: {0}\n", command));
                threadList = new List<Thread>();
                // Both barriers are sized before any thread starts, with one participant per
                // connection.
                _barrierStart = new Barrier(_connections.Count);
                _barrierEnd = new Barrier(_connections.Count);

                // process all connections
                int threadCounter = 0;
                foreach (var conn in _connections)
                {
                    try
                    {
                        MIBELIASanyoConnection local_conn = conn;
                        // local_conn gives each thread its own connection; all threads share the
                        // same command sequence.
                        Thread thread = new Thread(() => processCommandSequenceSingle(local_conn, command));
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

            // Joins after the lock is released. When the joins return, _answers holds every pair
            // and getAnswers may be called.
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
                        // a single byte is a key code, which UTF-8 cannot carry above 127
                        _receivedStr += (bytes == 1) ? ((char)data[0]).ToString() : Encoding.UTF8.GetString(data, 0, bytes);

                        // A command counts as complete when the buffer is one character or
                        // contains '!'; partial text waits for later reads. The '!' stays in the
                        // string passed on: "A B!" reaches the threads as "A" and "B!".
                        if ((_receivedStr.Length == 1) || (_receivedStr.IndexOf('!') >= 0))
                        {
                            // call command processor
                            processFunc(_receivedStr);

                            // get answers
                            List<Tuple<String, String>> answers = getAnswersFunc();

                            if (answers.Count > 0)
                            {

                                // send answers as UTF8 (convert to wchar to be able to transfer paths)
                                try
                                {
                                    _logFunc(String.Format("sending {0} answers: ", answers.Count));
                                    // The count is cast to a byte and sent as decimal text with no
                                    // separator: 12 answers send "12", then "port:answer " for
                                    // each pair.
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
    }   // end class
}   // end namespace
