using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Kingdee.K3.PLM.Common.Cad.Communication
{
    /// <summary>
    /// Client end of the loopback link to the PLM desktop client. A message on the wire is a
    /// 4-byte little-endian length followed by that many bytes; each whole message received
    /// raises ReceiveCompleted once, on a background read loop.
    /// </summary>
    public class TCPClient : IDisposable
    {
        private Socket socket;

        public event EventHandler<SocketEventArgs> SendCompleted;
        public event EventHandler<SocketEventArgs> ReceiveCompleted;

        public bool IsConnected
        {
            get { return this.socket != null && this.socket.Connected; }
        }

        /// <summary>
        /// A refused connection leaves IsConnected false and does not throw, so a caller can
        /// simply try again.
        /// </summary>
        public void Connect(IPEndPoint endPoint)
        {
            this.Dispose();
            var s = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Connect(endPoint);
            }
            catch (SocketException)
            {
                s.Close();
                return;
            }
            this.socket = s;
            new Thread(() => ReadLoop(s)) { IsBackground = true }.Start();
        }

        public void Send(byte[] data)
        {
            this.socket.Send(BitConverter.GetBytes(data.Length));
            this.socket.Send(data);
            this.SendCompleted?.Invoke(this, new SocketEventArgs(data));
        }

        public void SendAsync(byte[] data)
        {
            Task.Run(() => this.Send(data));
        }

        private void ReadLoop(Socket s)
        {
            try
            {
                using (var stream = new NetworkStream(s, false))
                {
                    byte[] length;
                    while ((length = ReadExactly(stream, 4)) != null)
                    {
                        byte[] data = ReadExactly(stream, BitConverter.ToInt32(length, 0));
                        if (data == null)
                        {
                            break;
                        }
                        this.ReceiveCompleted?.Invoke(this, new SocketEventArgs(data));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        public void Dispose()
        {
            this.socket?.Close();
            this.socket = null;
        }
    }
}
