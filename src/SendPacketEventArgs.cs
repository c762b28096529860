using System;

namespace Nautilus
{
    /// <summary>arguments for sendpacket callback</summary>
    public class SendPacketEventArgs : EventArgs
    {
        /// <summary>packet that is to be sent</summary>
        public byte[] packet;
    }
}
