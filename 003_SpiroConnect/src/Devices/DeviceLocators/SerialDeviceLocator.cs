/*
 * Probes every serial port the system lists by opening a channel on each and waiting for the
 * device to answer. The first channel that delivers an alive packet wins: every channel stops
 * forwarding packets here, the others are closed, and DeviceLocated reports the winner.
 * NewPosibleDevices compares the port count with the one Start saw, so callers can decide to
 * search again.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace SpiroConnect.Devices.DeviceLocators
{
    public class SerialDeviceLocator : IDeviceLocator
    {
        List<IDeviceCommsChannel> _allCommsChannels;
        private string[] _lastPortNames;
        bool checkConfig = false;

        public event EventHandler<IDeviceCommsChannel> DeviceLocated;

        public void Start()
        {
            _lastPortNames = SerialPort.GetPortNames();

            if (_lastPortNames.Length > 0)
            {
                _allCommsChannels = new List<IDeviceCommsChannel>();
                foreach (string portName in _lastPortNames)
                {
                    var channel = new SerialDeviceCommsChannel(new Port(portName));
                    try
                    {
                        // Subscribing and adding before Open means a port that fails to open stays
                        // in the list and is still closed by Stop. The open failure itself is
                        // ignored.
                        channel.PacketRecieved += OnPacketRecieved;
                        _allCommsChannels.Add(channel);
                        channel.Open(portName);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void Stop()
        {
            if (_allCommsChannels != null)
            {
                foreach (var channel in _allCommsChannels)
                {
                    channel.PacketRecieved -= OnPacketRecieved;
                    channel.Close();
                }
            }
        }

        /// <summary>
        /// Start must run first so _lastPortNames is set. Only the count is compared, so swapping
        /// COM3 for COM4 reports no change.
        /// </summary>
        public bool NewPosibleDevices()
        {
            var portNames = SerialPort.GetPortNames();
            return portNames.Length != _lastPortNames.Length;
        }

         
        protected void OnPacketRecieved(object sender, PacketRecievedEventArgs packetRecievedEventArgs)
        {
            // Only alive packets are accepted here, while the USB and Bluetooth locators also
            // accept tablet info.
            if (packetRecievedEventArgs.PacketType == DevicePacketType.PKT_ALIVE)
            {
                var detectedChannel = sender as IDeviceCommsChannel;

                if (detectedChannel != null)
                {
                    //close down all other channels
                    foreach (var channel in _allCommsChannels)
                    {
                        channel.PacketRecieved -= OnPacketRecieved;
                        if (channel != detectedChannel)
                        {
                            channel.Close();
                        }
                    }
                }
                // Raised without a null check, so a subscriber must be attached before Start.
                DeviceLocated(this, sender as IDeviceCommsChannel);
            }
        }

        public void checkDongleConfig()
        {
        }

        public bool IsLocalBluetoothAndAvailable()
        {
            return false;
        }
    }
}
