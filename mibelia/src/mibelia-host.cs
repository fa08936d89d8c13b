using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace mibelia
{
    #region MIBELIASerialPortManager class

    /// <summary>
    /// Sorts the PC's serial ports into AVR, Sanyo, Vivitek and Cyrotix lists and raises one event
    /// per list whose contents change. A port sits in at most one list, because each labelling pass
    /// takes matched ports out of the shared candidate list before the next pass runs.
    /// </summary>
    internal class MIBELIASerialPortManager
    {
        private SerialPortManager serManager;

        public event AVRListChangedEventhandler AVRChanged;
        public event SanyoListChangedEventhandler SanyoChanged;
        public event VivitekListChangedEventhandler VivitekChanged;
        public event CyrotixListChangedEventhandler CyrotixChanged;

        public delegate void AVRListChangedEventhandler(object sender, System.EventArgs e);
        public delegate void SanyoListChangedEventhandler(object sender, System.EventArgs e);
        public delegate void CyrotixListChangedEventhandler(object sender, System.EventArgs e);
        public delegate void VivitekListChangedEventhandler(object sender, System.EventArgs e);

        private int _AVRPortSpeed;
        private int _SanyoPortSpeed;
        private int _VivitekPortSpeed;
        private int _CyrotixPortSpeed;
        private int _AVRTimeOut;
        private int _SanyoTimeout;
        private int _VivitekTimeout;
        private int _CyrotixTimeout;

        private appendToLogFunc _logFunc;

        /// <summary>
        /// This is static, so port scans are serialised across every instance and not only within
        /// one manager.
        /// </summary>
        private static readonly object _locker = new object();


        public List<string> allKnownPorts;
        public List<string> activeAVRPorts;
        public List<string> activeSanyoPorts;
        public List<string> activeVivitekPorts;
        public List<string> activeCyrotixPorts;

        private List<MIBELIAComConnection> labelConnections = new List<MIBELIAComConnection>();
        private List<Thread> labelThreads = new List<Thread>();

        /// <summary>
        /// AVR ports get their own speed and timeout. Sanyo, Vivitek and Cyrotix all share
        /// SerialSpeed and SerialTimeout from the configuration.
        /// </summary>
        public MIBELIASerialPortManager(MIBELIAConfiguration mibeliaConfig, appendToLogFunc logFunc)
        {
            _logFunc = logFunc;
            _logFunc("Initializing SerialPortManager ...\n\n");

            allKnownPorts = new List<string>();
            activeAVRPorts = new List<string>();
            activeSanyoPorts = new List<string>();
            activeVivitekPorts = new List<string>();
            activeCyrotixPorts = new List<string>();

            _AVRPortSpeed = mibeliaConfig.AVRPortSpeed;
            _AVRTimeOut = mibeliaConfig.AVRTimeOut;
            _SanyoPortSpeed = mibeliaConfig.SerialSpeed;
            _SanyoTimeout = mibeliaConfig.SerialTimeout;
            _VivitekPortSpeed = mibeliaConfig.SerialSpeed;
            _VivitekTimeout = mibeliaConfig.SerialTimeout;
            _CyrotixPortSpeed = mibeliaConfig.SerialSpeed;
            _CyrotixTimeout = mibeliaConfig.SerialTimeout;

            serManager = new SerialPortManager();
            // Labelling only runs from this handler. DiscoverSerialDevices only hands the call on
            // to serManager.
            serManager.Changed += new SerManagerChangedEventHandler(SerPortsHaveChanged);

            _logFunc("Initialization of SerialPortManager completed.\n\n");
        }

        ~MIBELIASerialPortManager()
        {
            if (labelThreads.Count > 0)
            {
                for (int i = 0; i < labelThreads.Count; i++)
                {
                    labelThreads[i].Abort();
                }
            }
        }

        public void DiscoverSerialDevices()
        {
            serManager.DiscoverSerialDevices();
        }

        private void FireAVRChange(EventArgs e)
        {
            if (AVRChanged != null)
            {
                AVRChanged(this, e);
            }
        }

        private void FireSanyoChange(EventArgs e)
        {
            if (SanyoChanged != null)
            {
                SanyoChanged(this, e);
            }
        }

        private void FireVivitekChange(EventArgs e)
        {
            if (VivitekChanged != null)
            {
                VivitekChanged(this, e);
            }
        }

        private void FireCyrotixChange(EventArgs e)
        {
            if (CyrotixChanged != null)
            {
                CyrotixChanged(this, e);
            }
        }

        /// <summary>
        /// An empty list logs "NONE" and leaves the header out.
        /// </summary>
        private void logStringList(string header, List<string> list)
        {
            if (list.Count > 0)
            {
                _logFunc(header);
                foreach (string comPort in list)
                {
                    _logFunc($"{comPort} ");
                }
                _logFunc("\n");
            }
            else
            {
                _logFunc("  --> NONE. \n\n");
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive match, so "COM3" and "com3" count as different ports.
        /// </summary>
        private bool searchInList(List<string> l, string s)
        {
            for (int i = 0; i < l.Count; i++)
            {
                if (l[i] == s)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Puts every port that is still present and was labelled before back into its category
        /// without probing it again. Each claimed port leaves newOSPortList, so only unknown ports
        /// reach inspectNewPorts. Ports that vanished from the OS list drop out here, and
        /// listHasChanged reports them as removed.
        /// </summary>
        private void keepKnownPorts(ref List<string> newOSPortList, ref List<string> newAVRPortList, ref List<string> newSanyoPortList, ref List<string> newVivitekPortList, ref List<string> newCyrotixPortList)
        {
            foreach (string comPort in newOSPortList)
            {
                if (searchInList(activeAVRPorts, comPort))
                {
                    newAVRPortList.Add(comPort);
                }
            }
            // The removal runs as a second loop because removing from newOSPortList inside the
            // foreach above would throw InvalidOperationException.
            foreach (string comPort in newAVRPortList)
            {
                newOSPortList.Remove(comPort);
            }

            foreach (string comPort in newOSPortList)
            {
                if (searchInList(activeSanyoPorts, comPort))
                {
                    newSanyoPortList.Add(comPort);
                }
            }
            foreach (string comPort in newSanyoPortList)
            {
                newOSPortList.Remove(comPort);
            }

            foreach (string comPort in newOSPortList)
            {
                if (searchInList(activeVivitekPorts, comPort))
                {
                    newVivitekPortList.Add(comPort);
                }
            }
            foreach (string comPort in newVivitekPortList)
            {
                newOSPortList.Remove(comPort);
            }

            foreach (string comPort in newOSPortList)
            {
                if (searchInList(activeCyrotixPorts, comPort))
                {
                    newCyrotixPortList.Add(comPort);
                }
            }
            foreach (string comPort in newCyrotixPortList)
            {
                newOSPortList.Remove(comPort);
            }
        }

        /// <summary>
        /// Every candidate port is probed at once on its own thread. The pass therefore takes about
        /// as long as the slowest probe rather than the sum of all of them. Each call replaces
        /// labelConnections and labelThreads, so they only ever hold the latest batch.
        /// </summary>
        private void labelAVRPorts(ref List<string> newOSPortList, ref List<string> newAVRPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();

            foreach (string comPort in newOSPortList)
            {
                MIBELIAComConnection con = new MIBELIAComConnection(comPort, _AVRPortSpeed, _logFunc, _AVRTimeOut, Parity.None, 8, StopBits.One);
                labelConnections.Add(con);
                _logFunc($"  --> Checking port {comPort} for AVR ... \n");

                Thread t = new Thread(() => { con.checkForAVRConnection(); });
                labelThreads.Add(t);
                t.Start();
            }

            // All probes have to finish before any result is read, otherwise the Is...Connection
            // flags could still be unset.
            foreach (Thread t in labelThreads)
            {
                t.Join();
            }

            // This loops over labelConnections, not newOSPortList, so removing matched ports from
            // newOSPortList is allowed here.
            foreach (MIBELIAComConnection c in labelConnections)
            {
                if (c.IsAVRConnection)
                {
                    newOSPortList.Remove(c.port);
                    newAVRPortList.Add(c.port);
                }
            }
        }

        private void labelSanyoPorts(ref List<string> newOSPortList, ref List<string> newSanyoPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();

            foreach (string comPort in newOSPortList)
            {
                // The probe timeout is a fixed 1000 here, not _SanyoTimeout.
                MIBELIAComConnection con = new MIBELIAComConnection(comPort, _SanyoPortSpeed, _logFunc, 1000, Parity.None, 8, StopBits.One);
                labelConnections.Add(con);
                _logFunc($"  --> Checking port {comPort} for Sanyo / Panasonic / Canon ... \n");

                Thread t = new Thread(() => { con.checkForSanyoConnection(); });
                labelThreads.Add(t);
                t.Start();
            }

            foreach (Thread t in labelThreads)
            {
                t.Join();
            }

            foreach (MIBELIAComConnection c in labelConnections)
            {
                if (c.IsSanyoConnection)
                {
                    newOSPortList.Remove(c.port);
                    newSanyoPortList.Add(c.port);
                }
            }
        }

        private void labelVivitekPorts(ref List<string> newOSPortList, ref List<string> newVivitekPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();

            foreach (string comPort in newOSPortList)
            {
                MIBELIAComConnection con = new MIBELIAComConnection(comPort, _VivitekPortSpeed, _logFunc, 1000, Parity.None, 8, StopBits.One);
                labelConnections.Add(con);
                _logFunc($"  --> Checking port {comPort} for Vivitek ... \n");

                Thread t = new Thread(() => { con.checkForVivitekConnection(); });
                labelThreads.Add(t);
                t.Start();
            }

            foreach (Thread t in labelThreads)
            {
                t.Join();
            }

            foreach (MIBELIAComConnection c in labelConnections)
            {
                if (c.IsVivitekConnection)
                {
                    newOSPortList.Remove(c.port);
                    newVivitekPortList.Add(c.port);
                }
            }
        }

        private void labelCyrotixPorts(ref List<string> newOSPortList, ref List<string> newCyrotixPortList)
        {
            labelConnections = new List<MIBELIAComConnection>();
            labelThreads = new List<Thread>();

            foreach (string comPort in newOSPortList)
            {
                // Cyrotix probes use a shorter fixed timeout of 500.
                MIBELIAComConnection con = new MIBELIAComConnection(comPort, _CyrotixPortSpeed, _logFunc, 500, Parity.None, 8, StopBits.One);
                labelConnections.Add(con);
                _logFunc($"  --> Checking port {comPort} for Cyrotix ... \n");

                Thread t = new Thread(() => { con.checkForCyrotixConnection(); });
                labelThreads.Add(t);
                t.Start();
            }

            foreach (Thread t in labelThreads)
            {
                t.Join();
            }

            foreach (MIBELIAComConnection c in labelConnections)
            {
                if (c.IsCyrotixConnection)
                {
                    newOSPortList.Remove(c.port);
                    newCyrotixPortList.Add(c.port);
                }
            }
        }

        /// <summary>
        /// Except works on sets, so order and duplicates are ignored. Example: old {COM1, COM3} and
        /// new {COM3, COM4} logs "+ COM4" and "- COM1" and returns true. When nothing differs, the
        /// caller keeps its old list instance.
        /// </summary>
        private bool listHasChanged(List<string> oldList, List<string> newList)
        {
            List<string> comPortsJustAdded = newList.Except(oldList).ToList();
            List<string> comPortsJustRemoved = oldList.Except(newList).ToList();

            if (comPortsJustAdded.Any() || comPortsJustRemoved.Any())
            {
                foreach (string comPort in comPortsJustAdded)
                {
                    _logFunc($"\t + {comPort}\n");
                }
                foreach (string comPort in comPortsJustRemoved)
                {
                    _logFunc($"\t - {comPort}\n");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each category is committed, and its event raised, before the next category is probed. A
        /// subscriber to an early event can therefore see later lists that are not yet updated.
        /// Ports are only ever removed from newOSPortList, so later passes probe fewer ports.
        /// </summary>
        private void inspectNewPorts(ref List<string> newOSPortList, ref List<string> newAVRPortList, ref List<string> newSanyoPortList, ref List<string> newVivitekPortList, ref List<string> newCyrotixPortList)
        {
            // try first cyrotix due to false positives on other devices
            labelCyrotixPorts(ref newOSPortList, ref newCyrotixPortList);
            if (listHasChanged(activeCyrotixPorts, newCyrotixPortList))
            {
                // The new list instance itself becomes the active list. It is not copied.
                activeCyrotixPorts = newCyrotixPortList;
                FireCyrotixChange(EventArgs.Empty);
            }

            labelSanyoPorts(ref newOSPortList, ref newSanyoPortList);
            if (listHasChanged(activeSanyoPorts, newSanyoPortList))
            {
                activeSanyoPorts = newSanyoPortList;
                FireSanyoChange(EventArgs.Empty);
            }

            labelVivitekPorts(ref newOSPortList, ref newVivitekPortList);
            if (listHasChanged(activeVivitekPorts, newVivitekPortList))
            {
                activeVivitekPorts = newVivitekPortList;
                FireVivitekChange(EventArgs.Empty);
            }

            labelAVRPorts(ref newOSPortList, ref newAVRPortList);
            if (listHasChanged(activeAVRPorts, newAVRPortList))
            {
                activeAVRPorts = newAVRPortList;
                FireAVRChange(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Rebuilds all four port lists from the current OS port list. When the OS reports no
        /// ports, nothing is inspected and the active lists stay as they were.
        /// </summary>
        private void SerPortsHaveChanged(object sender, System.EventArgs e)
        {
            lock (_locker)
            {
                _logFunc("PortManager has detected that the list of hardware serial ports has changed.\n");
                List<string> newOSPortList = new List<string>();

                foreach (string comPort in serManager.SerialPorts)
                {
                    newOSPortList.Add(comPort);
                }

                logStringList("  --> OS COM ports: ", newOSPortList);

                if (newOSPortList.Count > 0)
                {
                    _logFunc("  --> Inspecting the list... \n");
                    try
                    {
                        List<string> newAVRPortList = new List<string>();
                        List<string> newSanyoPortList = new List<string>();
                        List<string> newVivitekPortList = new List<string>();
                        List<string> newCyrotixPortList = new List<string>();

                        // Known ports must be claimed before inspectNewPorts. Otherwise ports that
                        // are already labelled would be opened and probed again.
                        keepKnownPorts(ref newOSPortList, ref newAVRPortList, ref newSanyoPortList, ref newVivitekPortList, ref newCyrotixPortList);
                        inspectNewPorts(ref newOSPortList, ref newAVRPortList, ref newSanyoPortList, ref newVivitekPortList, ref newCyrotixPortList);
                    }
                    catch (Exception e2)
                    {
                        _logFunc($"  ! Exception while searching for connected AVRs: {e2.Message} . \n");
                    }
                }
                _logFunc("Portmanager is ready. \n\n");
            }
        }
    }

    #endregion MIBELIASerialPortManager class

    #region TcpConnectionHandler class

    /// <summary>
    /// Abstract class to handle all TCP connections. A custom class 
    /// should derive from an <see cref="TcpConnectionHandler"/> and implements 
    /// the functions provided.
    /// No type or reference checks is carried out by the 
    /// derived classes. It is up to the derived class to ensure
    /// type safety and proper references.
    /// </summary>
    public abstract class TcpConnectionHandler : ICloneable
    {
        /// <summary>
        /// Called when a new connection is established by a client.
        /// <para>
        /// The connection remains open after this function has been called. 
        /// The programmer should keep in mind that when a 'return;' statement
        /// is used, it effectively closes the connection. To keep the 
        /// connection open and wait for data, use an infinite loop.
        /// </para>
        /// </summary>
        /// <param name="conn">The connection context.</param>
        public abstract void OnAcceptConnection(TCPConnectionState conn);
        /// <summary>
        /// Called when data is available on a connection.
        /// <para>
        /// The connection remains open after this function has been called. 
        /// The programmer should keep in mind that when a 'return;' statement
        /// is used, it effectively closes the connection. To keep the 
        /// connection open and wait for data, use an infinite loop.
        /// </para>
        /// </summary>
        public abstract void OnReceiveData(TCPConnectionState conn, processCommandDelegate processFunc, getAnswersDelegate getAnswerFunc, appendToLogFunc logFunc);
        /// <summary>
        /// Called when the connection is closing. 
        /// <para>
        /// <b>Note:</b> The connection still exists. Don't use 
        /// the socket or the methods <i>Send()</i> or <i>Receive()</i>.
        /// </para>
        /// </summary>
        /// <param name="conn">The connection context.</param>
        public abstract void OnDropConnection(TCPConnectionState conn);

        /// <summary>
        /// Returns a clone of the TcpConnectionHandler object.
        /// </summary>
        /// <remarks>
        /// <para>The <see cref="TcpServer"/> uses this method to make
        /// an instance of your <i>TcpConnectionHanlder</i> class. A 
        /// clone should only copy the correct variables from 
        /// the parent class. Only one instance of a 
        /// <i>TcpConnectionHandler</i> class per client is 
        /// ever allocated.</para>
        /// </remarks>
        public virtual object Clone()
        {
            // Throwing here makes a handler without its own Clone fail on the first accepted
            // client, because TcpServer clones the provider for every connection.
            throw new Exception("Derived clases must override Clone method.");
        }
    }

    #endregion TcpConnectionHandler class

    #region TcpServer class

    /// <summary>
    /// Base class to create threaded TCP/IP based application.
    /// </summary>
    /// <remarks>
    /// When a client connects, a new thread is created. The
    /// communication with the remote client is now handled in the
    /// new thread and the main thread can immediately continue listening
    /// for more requests. The user must create the communication/protocol
    /// in a class that is derived from the <see cref="TcpConnectionHandler"/>
    /// class.
    /// </remarks>
    public class TcpServer
    {
        private int _port;
        private string _ipAddress;
        private processCommandDelegate _processFunc;
        private getAnswersDelegate _getAnswersFunc;
        private appendToLogFunc _logFunc;
        private Socket _listener;
        private TcpConnectionHandler _provider;
        private int _maxConnections = 1;
        private ArrayList _activeConnections;
        private AsyncCallback ConnectionReady;
        private WaitCallback AcceptConnection;
        private AsyncCallback ReceivedDataReady;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <remarks>When a class instance has been constructed, the listener must be
        /// started with a call to <see cref="Start"/>.
        /// </remarks>
        /// <param name="port">Port to bind to the listener.</param>
        /// <param name="maxConnections">Maximum number of connections to allow.</param>
        /// <param name="provider"><see cref="TcpConnectionHandler"/> class providing protocol handlers for the server.</param>
        public TcpServer(TcpConnectionHandler provider, string ipAddress, int port, int maxConnections, processCommandDelegate processFunc, getAnswersDelegate getAnswersFunc, appendToLogFunc logFunc)
        {
            logFunc($"\nInitializing the TCP server at {ipAddress}:{port} ... ");

            _ipAddress = ipAddress;
            _port = port;
            _maxConnections = maxConnections;
            _provider = provider;
            _processFunc = processFunc;
            _getAnswersFunc = getAnswersFunc;
            _logFunc = logFunc;

            // The socket and callbacks are only created when both delegates are given. Without
            // them, _listener stays null, Start throws inside its try and returns false.
            if (processFunc != null && getAnswersFunc != null)
            {
                _listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _activeConnections = new ArrayList();
                ConnectionReady = new AsyncCallback(ConnectionReady_Handler);
                AcceptConnection = new WaitCallback(AcceptConnection_Handler);
                ReceivedDataReady = new AsyncCallback(ReceivedDataReady_Handler);
                _logFunc("OK.\n");
            }
            else
            {
                _logFunc("FAIL !!!\n");
            }
        }

        /// <summary>
        /// Start the TCP server. If a connection is present, the 
        /// OnAcceptConnection event will be fired.
        /// </summary>
        public bool Start()
        {
            try
            {
                _logFunc($"Starting the TCP server at {_ipAddress}:{_port} ... ");

                _listener.Bind(new IPEndPoint(IPAddress.Parse(_ipAddress), _port));
                // _maxConnections doubles as the listen backlog. Changing MaxConnections later
                // does not change the backlog already set here.
                _listener.Listen(_maxConnections);
                // Only one accept is pending at a time. ConnectionReady_Handler re-arms it after
                // each client.
                _listener.BeginAccept(ConnectionReady, null);

                _logFunc($"OK.\nTCP server is waiting for max. {_maxConnections} clients to connect ...\n\n");
                return true;
            }
            catch
            {
                _logFunc("FAIL !!!\n\n");
                return false;
            }
        }

        private void ConnectionReady_Handler(IAsyncResult asyncResult)
        {
            // Stop closes the listener and sets _listener to null under this same lock. Closing
            // completes the pending accept, and this check returns before EndAccept runs on the
            // closed socket.
            lock (this)
            {
                if (_listener == null)
                {
                    return;
                }

                Socket clientSocket = _listener.EndAccept(asyncResult);
                string clientIp = ((IPEndPoint)clientSocket.RemoteEndPoint).Address.ToString();

                // A client over the limit is accepted, sent a short busy text and closed at once,
                // rather than left waiting in the backlog.
                if (_activeConnections.Count >= _maxConnections)
                {
                    _logFunc($"Client {clientIp} tried to connect but the TCP server has reached the max. connection count of {_maxConnections}.\n\n");
                    const string msg = "MIBELIA: TCP Server busy";
                    // The message is ASCII, so its character count equals its UTF-8 byte count.
                    clientSocket.Send(Encoding.UTF8.GetBytes(msg), 0, msg.Length, SocketFlags.None);
                    clientSocket.Shutdown(SocketShutdown.Both);
                    clientSocket.Close();
                }
                else
                {
                    _logFunc($"Client {clientIp} has successfully connected to the TCP server. \n\n");
                    // Every client gets its own cloned handler, so per-connection state in the
                    // handler is not shared between clients.
                    var connection = new TCPConnectionState
                    {
                        _socket = clientSocket,
                        _server = this,
                        _provider = (TcpConnectionHandler)_provider.Clone(),
                        _buffer = new byte[4]
                    };
                    _activeConnections.Add(connection);
                    // Running the handler on the thread pool lets the accept loop continue while
                    // OnAcceptConnection blocks.
                    ThreadPool.QueueUserWorkItem(AcceptConnection, connection);
                }
                _listener.BeginAccept(ConnectionReady, null);
            }
        }

        private void AcceptConnection_Handler(object o)
        {
            var state = o as TCPConnectionState;
            // Exceptions from the handler are swallowed. The connection then keeps running as long
            // as the socket is still connected.
            try
            {
                state._provider.OnAcceptConnection(state);
            }
            catch
            {
            }
            if (state._socket.Connected)
            {
                // A zero-byte receive only signals that the socket has become readable. It
                // consumes no data, so the handler reads everything itself.
                state._socket.BeginReceive(state._buffer, 0, 0, SocketFlags.None, ReceivedDataReady, state);
            }
        }

        private void ReceivedDataReady_Handler(IAsyncResult asyncResult)
        {
            var state = (asyncResult.AsyncState as TCPConnectionState);
            try
            {
                state._socket.EndReceive(asyncResult);

                // A readable socket with nothing available is treated as the peer having closed the
                // connection.
                if (state._socket.Available == 0)
                {
                    DropConnection(state);
                    return;
                }
            }
            catch
            {
                // The client reset the connection, or Stop shut the socket down and closed it while
                // the receive waited: it is over either way.
                lock (this)
                {
                    _activeConnections.Remove(state);
                }
                state._socket.Close();
                return;
            }

            try
            {
                state._provider.OnReceiveData(state, _processFunc, _getAnswersFunc, _logFunc);
            }
            catch
            {
            }

            // The next receive is only armed while connected. A handler that closed the socket
            // therefore ends the loop for that connection.
            if (state._socket.Connected)
            {
                state._socket.BeginReceive(state._buffer, 0, 0, SocketFlags.None, ReceivedDataReady, state);
            }
        }

        /// <summary>
        /// Stops the TCP listener from accepting any new connections.
        /// </summary>
        /// <remarks>
        /// Throws all active connections without notifying the peer. Any
        /// further communication is impossible and should also not be 
        /// attempted.
        /// </remarks>
        public void Stop()
        {
            // Clients get no OnDropConnection from DropConnection, only here. Exceptions from
            // OnDropConnection are ignored so every socket is still closed.
            lock (this)
            {
                _logFunc($"\tShutting down the TCP server at {_ipAddress}:{_port} ... ");

                // Stop incoming connections
                _listener.Close();
                _listener = null;

                // Kill all outstanding connections
                foreach (var x in _activeConnections)
                {
                    var conn = x as TCPConnectionState;
                    try
                    {
                        conn._provider.OnDropConnection(conn);
                    }
                    catch
                    {
                    }
                    conn._socket.Shutdown(SocketShutdown.Both);
                    conn._socket.Close();
                }
                _activeConnections.Clear();
                _logFunc("OK. \n\n");
            }
        }

        /// <summary>
        /// Drops a connection. The client is notified of the dropped
        /// connection.
        /// </summary>
        internal void DropConnection(TCPConnectionState conn)
        {
            // This runs under the same lock as Stop and the accept handler, so the connection list
            // is not changed while they iterate it.
            lock (this)
            {
                string clientIp = ((IPEndPoint)conn.RemoteEndPoint).Address.ToString();
                _logFunc($"\nClient {clientIp} has disconnected from the TCP server.\n\n");

                conn._socket.Shutdown(SocketShutdown.Both);
                conn._socket.Close();
                if (_activeConnections.Contains(conn))
                {
                    _activeConnections.Remove(conn);
                }
            }
        }

        /// <summary>
        /// Get/Set the limit on the number of concurrent 
        /// connections</summary>
        public int MaxConnections
        {
            get
            {
                return _maxConnections;
            }
            set
            {
                _maxConnections = value;
            }
        }

        /// <summary>
        /// Gets the number of concurrent connections</summary>
        public int CurrentConnections
        {
            get
            {
                lock (this)
                {
                    return _activeConnections.Count;
                }
            }
        }

        /// <summary>
        /// Returns local IP address</summary>
        public string LocalIPAddress
        {
            get
            {
                return _ipAddress;
            }
        }
        /// <summary>
        /// Returns local port</summary>
        public int LocalPort
        {
            get
            {
                return _port;
            }
        }
    }

    #endregion TcpServer class
}
