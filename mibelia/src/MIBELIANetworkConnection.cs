using System;
using System.Net.Sockets;
using System.Text;

namespace mibelia
{

    public class MIBELIANetworkConnection
    {

        private readonly object _locker = new object();
        private string _ip;
        private int _port;
        private int _readTimeout;

        private bool _isConnected;
        private TcpClient _client;
        private NetworkStream _stream;


        private void _connectCallback(IAsyncResult ar)
        {
        }   // =================================================================================================================


        public MIBELIANetworkConnection(string IP, int port, int readTimeout)
        {

            lock (_locker)
            {
                _ip = IP;
                _port = port;
                _readTimeout = readTimeout;
                _isConnected = false;
                _client = new TcpClient();
            }

        }   // constructor

        // destructor
        ~MIBELIANetworkConnection()
        {
            if (this == null) { return; }
            
            if (_isConnected) // do not lock since Disconnect() locks already: lock (_locker)
            {
                Disconnect();
            }

        }   // ------------------------------------------------------------------------------------------------------------------


        /* Connect to defined connection - timeout (in seconds)    */
        public void Connect(int connectTimeout)
        {

            if (this == null) { return; }

            // dont reconnect connected streams
            if (_isConnected)
            {
                return;
            }

            lock (_locker)
            {
                try
                {
                    // a closed client cannot connect again: every attempt takes a new one
                    _client = new TcpClient();

                    // try to connect with timeout
                    IAsyncResult ar = _client.BeginConnect(_ip, _port, new AsyncCallback(_connectCallback), _client);

                    // timeout check
                    ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(connectTimeout));

                    if (!_client.Connected)
                    {
                        throw new Exception(
                            String.Format("Failed to connect to {0}:{1}", _ip, _port)
                        );
                    }
                    _client.EndConnect(ar);


                    _stream = _client.GetStream();
                    // a projector that does not answer ends the read with an empty reply
                    _stream.ReadTimeout = _readTimeout;
                    _isConnected = true;
                }

                // unable to connect - del / disable this connection
                catch (Exception)
                {
                    _client.Close();
                    return;
                }
            }


        }   // end connect


        public void Disconnect()
        {

            if (this == null) { return; }

            // only disconnect active connections
            if (!_isConnected)
            {
                return;
            }

            lock (_locker)
            {
                try
                {
                    _stream.Close();
                    _client.Close();
                    _isConnected = false;
                }
                catch (Exception)
                {
                    return;
                }

            }   // end lock

        }   // end Disconnect


        public void Write(string s)
        {

            if (this == null) { return; }

            // only write to active connections
            if (!_isConnected)
            {
                return;
            }


            lock (_locker)
            {
                try
                {
                    Byte[] data = Encoding.ASCII.GetBytes(s);
                    _stream.Write(data, 0, data.Length);
                }

                catch (Exception)
                {
                    Disconnect();
                    return;
                }

            }   // end Lock

        }   // end write

    public string Read()
    {

        if (this == null) { return string.Empty; }

        // only read from active connections
        if (!_isConnected)
        {
            return string.Empty;
        }


        StringBuilder s = new StringBuilder();

        lock (_locker)
        {


            try
            {
                if (_stream.CanRead)
                {

                    Byte[] data = new byte[1024];
                    int dataSize = 0;

                    // repeat unitl all data has been read
                    do
                    {
                        dataSize = _stream.Read(data, 0, data.Length);

                        s.AppendFormat("{0}", Encoding.ASCII.GetString(data, 0, dataSize));

                    } while (_stream.DataAvailable);
                }
            }
            catch (Exception)
            {
                s.Clear();
                Disconnect();
            }


        }   // end lock

        return s.ToString();


    }   // end Read





    }   // end class MIBELIANetworkConnection
}   // end namespace mibelia
