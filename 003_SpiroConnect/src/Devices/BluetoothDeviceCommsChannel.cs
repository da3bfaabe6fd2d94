namespace SpiroConnect.Devices
{
    using System;

    /// <summary>
    /// Communication with a device over the PC's own Bluetooth adaptor. The link is a serial
    /// device, so the channel is the serial one; IsTabletConnected follows the heartbeat that
    /// arrives (PKT_TABLET_INFO from a tablet, PKT_ALIVE from a meter).
    /// </summary>
    public class BluetoothDeviceCommsChannel : SerialDeviceCommsChannel
    {
        public BluetoothDeviceCommsChannel(BluetoothPort port)
            : base(port)
        {
            // The heartbeat is tracked before the base handler raises PacketRecieved, so a locator
            // sees the right IsTabletConnected.
            _port.messageReceived = (Port.MessageReceived)Delegate.Combine(new Port.MessageReceived(TrackHeartbeat), _port.messageReceived);
        }

        private void TrackHeartbeat(Port.PacketData packetData)
        {
            if (packetData.live)
                return;
            if (packetData.type == (byte)DevicePacketType.PKT_ALIVE)
                IsTabletConnected = false;
            else if (packetData.type == (byte)DevicePacketType.PKT_TABLET_INFO)
                IsTabletConnected = true;
        }

        /// <summary>
        /// The one adaptor as the row {"0", "BluetoothAdapter"}; a channel exists only when the
        /// adaptor does.
        /// </summary>
        public string[,] GetPortNames()
        {
            return new string[,] { { "0", "BluetoothAdapter" } };
        }
    }
}
