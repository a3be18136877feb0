using System;

namespace Kingdee.K3.PLM.Common.Cad.Communication
{
    /// <summary>
    /// The bytes of one whole message sent or received.
    /// </summary>
    public class SocketEventArgs : EventArgs
    {
        public SocketEventArgs(byte[] data)
        {
            this.Data = data;
        }

        public byte[] Data { get; private set; }
    }
}
