using System;

namespace SpiroConnect.Devices
{
    /// <summary>
    /// One decoded packet from a device: its type, payload length and payload bytes. Data may be the
    /// port's shared receive buffer, so a handler that keeps the bytes must copy them.
    /// </summary>
    public class PacketRecievedEventArgs : EventArgs
    {
        public PacketRecievedEventArgs(DevicePacketType packetType, int length, byte[] data)
        {
            PacketType = packetType;
            Length = length;
            Data = data;
        }

        public DevicePacketType PacketType { get; private set; }

        /// <summary>
        /// Number of valid payload bytes in Data.
        /// </summary>
        public int Length { get; private set; }

        public byte[] Data { get; private set; }

        /// <summary>
        /// Set when the packet is an unframed live sample rather than a framed packet.
        /// </summary>
        public bool IsLiveData { get; set; }
    }
}
