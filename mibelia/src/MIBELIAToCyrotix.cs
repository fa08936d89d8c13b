/*
 * Bridges a TCP control client to one or more projectors on serial ports. The constructor picks
 * the port list from configuration (method 4 takes configured names, 5 takes autodetected ones),
 * builds one connection per port, and starts a TCP server whose handler passes received text to
 * processCommand and replies with getAnswers. processCommand turns single-byte key codes into
 * configured command sequences, then runs the sequence on one thread per port; two barriers make
 * every port send each command together and wait until all have answered. Each worker adds a
 * (port, answer) pair to the shared _answers list under the static lock, and the handler reads
 * that list once processCommand has joined every thread.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System;
using System.Linq;

namespace mibelia
{
    public class MIBELIAToCyrotix
    {
        /// <summary>
        /// Static, so every instance shares it; it guards _connections, _currentBeamerSerialPorts
        /// and _answers.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// Only 4 and 5 set up serial connections; any other value leaves the connection list
        /// empty.
        /// </summary>
        private int _communicationMethod;
        /// <summary>
        /// Port names the connections were built from; UpdateCyrotixPortList compares new lists
        /// against it.
        /// </summary>
        private List<string> _currentBeamerSerialPorts;

        private int _portSpeed;
        private int _timeout;
        private List<MIBELIAComConnection> _connections = new List<MIBELIAComConnection>();
        /// <summary>
        /// Set only by setupConnections; while false, workers skip both barriers.
        /// </summary>
        private bool _syncOnBarriers;
        /// <summary>
        /// Recreated by processCommand for each command with one participant per connection, so one
        /// worker per port must reach each barrier before any continues.
        /// </summary>
        private static Barrier _barrierStart, _barrierEnd;
        /// <summary>
        /// Holds only the threads of the latest command, since processCommand replaces it; Stop and
        /// Disconnect abort that batch.
        /// </summary>
        private static List<Thread> threadList = new List<Thread>();
        private appendToLogFunc _logFunc;

        // TCP connection to client
        string _localIP;
        int _localTCPPort;
        TcpServer _tcpServer;
        TCPHandler _tcpHandler;
        /// <summary>
        /// Cleared at the start of each processCommand and filled by the workers, one entry per
        /// executed command per port.
        /// </summary>
        List<Tuple<string, string>> _answers = new List<Tuple<string, string>>();
        MIBELIAConfiguration _mibeliaConfig;

        /// <summary>
        /// Builds the connections without opening them; each command opens and closes its port
        /// itself.
        /// </summary>
        private void setupConnections()
        {
            lock (_locker)
            {
                _connections = new List<MIBELIAComConnection>();
                foreach (string p in _currentBeamerSerialPorts)
                {
                    _connections.Add(new MIBELIAComConnection(p, _portSpeed, _logFunc, _timeout, _mibeliaConfig.SerialParity, _mibeliaConfig.SerialDataBits, _mibeliaConfig.SerialStopBits));
                }
                _syncOnBarriers = true;
            }
        }

        public MIBELIAToCyrotix(MIBELIAConfiguration mibeliaConfig, appendToLogFunc logFunc)
        {
            _logFunc = logFunc;
            _portSpeed = mibeliaConfig.SerialSpeed;
            _timeout = mibeliaConfig.SerialTimeout;
            _communicationMethod = mibeliaConfig.CommunicationMethod;
            _localIP = mibeliaConfig.LocalIP;
            _localTCPPort = mibeliaConfig.LocalPort;
            _mibeliaConfig = mibeliaConfig;
            // Both accepted methods run the same setup and differ only in where the port names
            // come from.
            switch (_communicationMethod)
            {
                case 4: // CyrotixCommunication Method 4: use manually specified port names
                case 5: // CyrotixCommunication Method 5: use all COM ports to find Cyrotix projectors
                    {
                        _logFunc(string.Format("Initializing the communication to VRWall projectors ...\n"));
                        if (_communicationMethod == 4) // use manual port(s) from config file
                        {
                            _currentBeamerSerialPorts = new List<string>(mibeliaConfig.BeamerSerialPorts);
                            logStringList("\tCommunicationMethod = 4 --> using projector port(s) from config file: ", _currentBeamerSerialPorts);
                            setupConnections();
                            _logFunc(string.Format("Initializing the communication to VRWall projectors is complete.\n"));
                        }
                        else // use autodetected port(s)
                        {
                            _currentBeamerSerialPorts = new List<string>(mibeliaConfig.DynamicBeamerSerialPorts);
                            logStringList("\tCyrotixCommunication Method = 2 --> using autodetected projector port(s): ", _currentBeamerSerialPorts);
                            setupConnections();
                            _logFunc(string.Format("Initializing the communication to VRWall projectors is complete.\n"));
                        }
                        break;
                    }
                default:
                    _logFunc(string.Format("The projector communication module is disabled.\n"));
                    break;
            }
            // The server starts even when the projector module is disabled; commands then find no
            // connections, so no worker runs and the answer list stays empty.
            _tcpHandler = new TCPHandler();
            _tcpServer = new TcpServer(_tcpHandler, _localIP, _localTCPPort, 1,
                new processCommandDelegate(processCommand), new getAnswersDelegate(getAnswers), _logFunc);
            // When the server cannot start, Stop aborts any command threads and closes the serial
            // connections.
            if (!_tcpServer.Start())
            {
                this.Stop();
            }
        }

        /// <summary>
        /// Aborts the workers before closing ports so no thread is still writing to a port while it
        /// is closed.
        /// </summary>
        public void Stop()
        {
            foreach (Thread t in threadList)
            {
                t.Abort();
            }
            foreach (MIBELIAComConnection p in _connections)
            {
                p.Close();
            }
        }

        ~MIBELIAToCyrotix()
        {
        }

        /// <summary>
        /// update the port list and adapt the serial connections
        /// </summary>
        /// <param name="newPortList">the new port list</param>
        public void UpdateCyrotixPortList(List<string> newPortList)
        {
            // Applies only the difference between the lists, so ports present in both keep their
            // connection. Example: current [COM3, COM4] and new [COM4, COM5] closes COM3 and adds
            // COM5.
            lock (_locker)
            {
                logStringList("Updating the serial connection(s)\n\t --> current port(s): ", _currentBeamerSerialPorts);
                logStringList("\t --> new autodetected projector port(s): ", newPortList);
                // Except acts as a set difference, so a name listed twice counts once.
                List<string> _toRemove = _currentBeamerSerialPorts.Except(newPortList).ToList<string>();
                foreach (string p in _toRemove)
                {
                    _logFunc(string.Format("\t - {0}\n", p));
                    _currentBeamerSerialPorts.Remove(p);
                    int index = -1;
                    // If several connections share the port name, only the last match is closed
                    // and removed.
                    for (int j = 0; j < _connections.Count; j++)
                    {
                        if (_connections[j].port == p)
                        {
                            index = j;
                        }
                    }

                    if (index >= 0)
                    {
                        _connections[index].Close();
                        _connections.Remove(_connections[index]);
                    }
                }

                List<string> _toAdd = newPortList.Except(_currentBeamerSerialPorts).ToList<string>();
                foreach (string p in _toAdd)
                {
                    _logFunc(string.Format("\t + {0}\n", p));
                    _currentBeamerSerialPorts.Add(p);
                    MIBELIAComConnection newcon = new MIBELIAComConnection(p, _portSpeed, _logFunc, _timeout, _mibeliaConfig.SerialParity, _mibeliaConfig.SerialDataBits, _mibeliaConfig.SerialStopBits);
                    // Unlike setupConnections, a newly added connection is opened at once.
                    newcon.Open();
                    _connections.Add(newcon);
                }
                _logFunc("Updating the serial connection(s) ist complete.\n");
            }
        }

        /// <summary>
        /// Opens every connection; commands still open and close each port per command.
        /// </summary>
        public void Connect()
        {
            foreach (MIBELIAComConnection conn in _connections)
            {
                conn.Open();
            }
        }

        /// <summary>
        /// Same as Stop, aborting the latest command threads before closing every connection.
        /// </summary>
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
        }

        /// <summary>
        /// Count of serial connections, which is also the barrier participant count processCommand
        /// uses.
        /// </summary>
        public int GetConnectionCount { get { return (_connections.Count); } }

        /// <summary>
        /// Only CR and LF at either end are removed; empty or null input becomes the empty string.
        /// </summary>
        private string TrimNewLine(string s)
        {
            if (string.IsNullOrEmpty(s)) { return string.Empty; }
            return s.Trim(new char[] { '\r', '\n' });
        }

        /// <summary>
        /// Strips line ends, then trailing CR and '?', then trailing '!'. Example: "OK!\r\n" gives
        /// "OK"; "1?!" gives "1?", because the first TrimEnd stops at the '!'.
        /// </summary>
        private string TrimAnswer(string s)
        {
            s = TrimNewLine(s);
            if (string.IsNullOrEmpty(s)) { return string.Empty; };
            s = s.TrimEnd('\r', '?');
            s = s.TrimEnd('!');
            return s;
        }

        /// <summary>
        /// process commands sequences
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="commandSequence"></param>
        private void processCommandSequenceSingle(MIBELIAComConnection conn, string commandSequence)
        {
            try
            {
                if ((conn == null) || (string.IsNullOrEmpty(commandSequence))) { return; }
                {
                    // Every worker gets the same sequence, so all split it into the same tokens
                    // and reach each barrier equally often. Example: "A! B!" runs A! then B! on
                    // each port, with CommandDelay milliseconds after each.
                    foreach (string command in commandSequence.Split(' '))
                    {
                        if (!string.IsNullOrEmpty(command))
                        {
                            processSingleCommandSingleConnection(conn, command);
                            Thread.Sleep(_mibeliaConfig.CommandDelay);
                        }
                    }
                }
            }
            catch (Exception e) { _logFunc(string.Format("\t{0}: Exception: {1}\n", conn.port, e.Message)); }
        }

        /// <summary>
        /// execute single commands
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="command"></param>
        private void processSingleCommandSingleConnection(MIBELIAComConnection conn, string command)
        {
            // ans starts as ERR so a failure before any byte is read still records ERR for this
            // port.
            if ((conn == null) || (string.IsNullOrEmpty(command))) { return; };
            string ans = "ERR";
            string output = string.Empty;
            try
            {
                output += string.Format("\t{0}: {1} -->  ", conn.port, command);
                // Waits until one worker per port arrives, so all ports get the same command at
                // the same time.
                if (_syncOnBarriers) { _barrierStart.SignalAndWait(); }
                // opened after the start barrier, so a port that fails to open answers ERR and still meets the end barrier
                conn.Open();
                conn.SetTimeouts(_timeout, _timeout);
                conn.DiscardBuffers();
                // Old command set appends '!' when absent, e.g. "POW1" becomes "POW1!"; the new
                // set wraps the text as CR, '*', command, '#', CR.
                if (_mibeliaConfig.NewCyrotixCommandSet == 0 )
                {
                    if (!command.EndsWith("!")) { command += "!"; }
                }
                else
                {
                    command = '\r' + "*" + command + "#" + '\r';
                }
                conn.Write(command);
                // Reads the first byte, then collects whatever else is buffered; a negative result
                // becomes CR, which TrimAnswer later strips.
                int rc = conn.ReadByte();
                if (rc < 0) { rc = '\r'; }
                ans = Convert.ToChar(rc).ToString();
                // Keeps reading while data arrives, pausing 100 ms between reads so a slow
                // multi-part reply can finish.
                while (conn.Available() > 0)
                {
                    ans += conn.ReadExisting();
                    Thread.Sleep(100);
                }
                if (string.IsNullOrEmpty(ans)) { ans = "ERR"; }
                else
                {
                    ans = TrimAnswer(ans);
                }
                output += string.Format("{0}\n", ans);
            }
            catch (Exception e)
            {
                output += string.Format("\tException: {0}\n", e.Message);
            }
            finally
            {
                // Recorded in finally so each executed command adds exactly one pair, even after
                // an exception; the lock is needed because all workers add to the same list.
                lock (_locker)
                {
                    _answers.Add(new Tuple<string, string>(conn.port, ans));
                }
                conn.Close();
            }

            _logFunc(output);
            // Waits after logging until every port has answered, so the next command starts on all
            // ports together.
            if (_syncOnBarriers) { _barrierEnd.SignalAndWait(); };
        }

        /// <summary>
        /// launch an external process
        /// </summary>
        /// <param name="fn">the process file name (path/exe)</param>
        /// <param name="args">the arguments</param>
        private void StartProcess(string fn, string args)
        {
            // Does nothing when the file is missing. Waits in one-second steps: after 30 timed-out
            // waits plus one more, about 31 seconds, a still-running process is killed.
            if (File.Exists(fn))
            {
                Process pProcess = new Process();
                pProcess.StartInfo.FileName = fn;
                pProcess.StartInfo.Arguments = args;
                pProcess.StartInfo.CreateNoWindow = true;
                pProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pProcess.Start();
                int i = 0;
                while (!pProcess.WaitForExit(1000) && i < 30) { i++; };
                if (!pProcess.HasExited) { pProcess.Kill(); }
                else { pProcess.Close(); }
            }
        }

        public void processCommand(string command)
        {
            // Holding the lock while clearing answers and starting workers keeps
            // UpdateCyrotixPortList from changing _connections during the launch.
            lock (_locker)
            {
                _answers.Clear();
                // a lone CR is the UNBLANK key, not a line end
                if (command != "\r") { command = TrimNewLine(command); }
                if (string.IsNullOrEmpty(command)) { return; }
                // Only one-character commands are translated; longer text is sent as given, split
                // on spaces into separate commands.
                switch (command.Length)
                {
                    case 1:
                        // all commands in old and new Cyrotix Control mode
                        switch ((byte)command[0])
                        {
                            case 0x00: // POWERON
                                command = string.Join(" ", _mibeliaConfig.CmdsPOWERON);
                                break;
                            case 0x01: // POWEROFF
                                command = string.Join(" ", _mibeliaConfig.CmdsPOWEROFF);
                                break;
                            case 0x04: // SELECTHDMI1
                                command = string.Join(" ", _mibeliaConfig.CmdsHDMI);
                                break;
                            case 0x0C:
                                command = string.Join(" ", _mibeliaConfig.CmdsBLANK);
                                break;
                            case 0x0D:
                                command = string.Join(" ", _mibeliaConfig.CmdsUNBLANK);
                                break;
                            case 0x0E:
                                command = string.Join(" ", _mibeliaConfig.CmdsPOWEROFF);
                                break;
                            case 0xA0: // LAMPMODENORMAL
                                command = string.Join(" ", _mibeliaConfig.CmdsLAMPMODENORMAL);
                                break;
                            case 0x12: // IMAGEREAL
                                command = string.Join(" ", _mibeliaConfig.CmdsIMAGEREAL);
                                break;
                            case 0xAA: // 3DON
                                command = string.Join(" ", _mibeliaConfig.Cmds3DON);
                                break;
                            case 0xAB: // 3DNVIDIA
                                command = string.Join(" ", _mibeliaConfig.Cmds3DNVIDIA);
                                break;
                            case 0xAC: // 3DOFF
                                command = string.Join(" ", _mibeliaConfig.Cmds3DOFF);
                                break;
                            case 0xC8: // MONODYNAMIC
                                command = string.Join(" ", _mibeliaConfig.CmdsMONODYNAMIC);
                                break;
                            case 0xC9: // STEREOREAL
                                command = string.Join(" ", _mibeliaConfig.CmdsSTEREOREAL);
                                break;
                            case 0xCA: // STEREODYNAMIC
                                command = string.Join(" ", _mibeliaConfig.CmdsSTEREODYNAMIC);
                                break;
                            case 0xCB: // MONOREAL 
                                command = string.Join(" ", _mibeliaConfig.CmdsMONOREAL);
                                break;
                            case 0x3C: // STATUS
                                command = string.Join(" ", _mibeliaConfig.CmdsSTATUSREAD);
                                break;
                            case 0xCC:// anti burn in
                            default:
                                break;
                        }
                        break;
                    default:
                        break;
                }

                _logFunc(string.Format("Received command: {0}\n", command));
                // A fresh list per command, so Stop and Disconnect see only the threads of this
                // batch.
                threadList = new List<Thread>();
                // One participant per connection; a worker that never reaches a barrier leaves the
                // others waiting there.
                _barrierStart = new Barrier(_connections.Count);
                _barrierEnd = new Barrier(_connections.Count);
                int i = 0;
                foreach (MIBELIAComConnection conn in _connections)
                {
                    try
                    {
                        // Copies the loop variable so each thread keeps its own connection.
                        MIBELIAComConnection closure = conn;
                        Thread t = new Thread(delegate ()
                        {
                            processCommandSequenceSingle(closure, command);
                        });
                        threadList.Add(t);
                        threadList[i].Start();
                        i++;
                    }
                    catch (Exception e)
                    {
                        _logFunc(string.Format("FAILED with ", ""));
                        _logFunc(string.Format("{0}: Exception: {1}\n", conn.port, e.Message));
                        continue;
                    }
                }
            }
            // Joined outside the lock because each worker takes _locker in its finally block;
            // joining inside it would leave both sides waiting. After the joins _answers holds
            // every port's results.
            foreach (Thread t in threadList)
            {
                t.Join();
            }
            return;
        }

        /// <summary>
        /// Returns the live list, not a copy; the next processCommand clears it.
        /// </summary>
        public List<Tuple<string, string>> getAnswers()
        {
            return _answers;
        }

        /// <summary>
        /// Logs the header and the items separated by spaces; an empty list logs only the NONE
        /// line.
        /// </summary>
        private void logStringList(string header, List<string> list)
        {
            if (list.Count > 0)
            {
                _logFunc(header);
                foreach (string s in list)
                {
                    _logFunc(string.Format("{0} ", s));
                }
                _logFunc("\n");
            }
            else
            {
                _logFunc("  --> NONE. \n\n");
            }
        }

        /// <summary>
        /// Per-client handler that collects received text until it forms a command, runs it, and
        /// writes the answers back.
        /// </summary>
        private class TCPHandler : TcpConnectionHandler
        {
            int _bufferSize = 1024;
            string _receivedStr;
            List<string> _answers;

            public TCPHandler() { }

            /// <summary>
            /// Returns a new handler with its own receive buffer and answer state.
            /// </summary>
            public override object Clone()
            { return new TCPHandler(); }

            /// <summary>
            /// Resets the buffered text for a newly accepted client.
            /// </summary>
            public override void OnAcceptConnection(TCPConnectionState conn)
            {
                _answers = new List<string>();
                _receivedStr = "";
            }

            public override void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, appendToLogFunc _logFunc)
            {
                byte[] buffer = new byte[_bufferSize];
                // Reads in chunks of up to 1024 bytes while the connection reports data, appending
                // each chunk to the buffered text.
                while (conn.AvailableData > 0)
                {
                    int bytesRead = conn.Read(buffer, 0, _bufferSize);
                    if (bytesRead > 0)
                    {
                        // a single byte is a key code, which UTF-8 cannot carry above 0x7F
                        _receivedStr += (bytesRead == 1) ? ((char)buffer[0]).ToString() : Encoding.UTF8.GetString(buffer, 0, bytesRead);
                        // A single-character buffer is a key code; longer text is processed once a
                        // '!' arrives, so a partial command stays buffered.
                        if ((_receivedStr.Length == 1) || (_receivedStr.IndexOf("!") >= 0))
                        {
                            // processCommand returns only after all port threads have finished, so
                            // the answers read next are complete.
                            processFunc(_receivedStr);
                            List<Tuple<string, string>> answerStr = getAnswersFunc();
                            if (answerStr.Count > 0)
                            {
                                try
                                {
                                    _logFunc(string.Format("sending {0} answers: ", answerStr.Count));
                                    // Reply is the answer count as decimal text, then "port:answer
                                    // " for each pair, then LF and CR. Example: two ports
                                    // answering OK send "2COM3:OK COM4:OK " followed by LF CR.
                                    byte count = (byte)answerStr.Count;
                                    conn.Write(Encoding.UTF8.GetBytes(count.ToString()), 0, count.ToString().Length);
                                    foreach (Tuple<string, string> answer in answerStr)
                                    {
                                        string anstr = string.Format("{0}:{1} ", answer.Item1, answer.Item2);
                                        _logFunc(anstr);
                                        char[] answerStrChar = anstr.ToCharArray();
                                        conn.Write(Encoding.UTF8.GetBytes(answerStrChar), 0, Encoding.UTF8.GetByteCount(answerStrChar));
                                    }
                                    _logFunc(string.Format("\n", ""));
                                    conn.WriteByte(0x0A);
                                    conn.WriteByte(0x0D);
                                }
                                catch (Exception e)
                                {
                                    _logFunc(string.Format("TCP server is unable to write to stream {0}:{1} --> {2}\n", conn._server.LocalIPAddress, conn._server.LocalPort, e.Message));
                                }
                            }
                            // only a whole command leaves the buffer; a part waits for the rest
                            _receivedStr = "";
                        }
                    }
                    else
                    {
                        // A read of zero bytes while data was reported is treated as the client
                        // closing, and the connection is ended.
                        conn.EndConnection();
                    }
                }
            }

            public override void OnDropConnection(TCPConnectionState conn)
            {
            }
        }
    }
}
