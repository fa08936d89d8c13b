using System.Net;
using System.Net.Sockets;

namespace mibelia
{
    #region TCPConnectionState class

    /// <summary>
    /// The state of one client of a <see cref="TcpServer"/>: the client's socket, the server that
    /// accepted it and the handler cloned for it. TcpServer creates one for every client.
    /// </summary>
    public class TCPConnectionState
    {
        internal Socket _socket;
        internal TcpServer _server;
        internal TcpConnectionHandler _provider;
        internal byte[] _buffer;

        /// <summary>
        /// The client's end point.</summary>
        public EndPoint RemoteEndPoint
        {
            get
            {
                return _socket.RemoteEndPoint;
            }
        }

        /// <summary>
        /// The number of bytes waiting on the socket.</summary>
        public int AvailableData
        {
            get
            {
                return _socket.Available;
            }
        }

        /// <summary>
        /// Reads up to count bytes and returns the count read.</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            return _socket.Receive(buffer, offset, count, SocketFlags.None);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _socket.Send(buffer, offset, count, SocketFlags.None);
        }

        public void WriteByte(byte value)
        {
            Write(new byte[] { value }, 0, 1);
        }

        /// <summary>
        /// Drops the client through its server.</summary>
        public void EndConnection()
        {
            _server.DropConnection(this);
        }
    }

    #endregion TCPConnectionState class
}
