/*
 * Finds a device through a Bluetooth adaptor. Start builds a probe channel; if that works it lists
 * ports, opens a channel on the adaptor row and listens for its packets. The first alive or
 * tablet-info packet makes every channel stop forwarding packets here, closes all but the sender,
 * and raises DeviceLocated with the sender. NewPosibleDevices retries Start while no adaptor has
 * been found, and Stop unsubscribes and closes every channel in the list.
 */
using System;
using System.Collections.Generic;
using LorveTor.Common.Logging;

namespace SpiroConnect.Devices.DeviceLocators
{
    public class BluetoothDeviceLocator : IDeviceLocator
    {
        /// <summary>
        /// Channels opened by the last Start. Stop and the packet handler walk this list, and it
        /// stays null until Start sees at least one port entry.
        /// </summary>
        List<IDeviceCommsChannel> _allCommsChannels;
        private string[,] _lastPortNames;
        BluetoothDeviceCommsChannel channel;
        private bool AdaptorIsAvailable = false;

        private readonly ILogger _logger;

        public BluetoothDeviceLocator(ILogger logger)
        {
            _logger = logger;


        }

        public void Start()
        {
            if (channel == null)
            {
                try
                {
                    // Set before the probe is built, so a throwing constructor leaves it false
                    // through the catch. Once the probe exists, later Starts skip this block.
                    AdaptorIsAvailable = true;
                    channel = new BluetoothDeviceCommsChannel(new BluetoothPort("dummy",_logger));
                }
                catch (Exception)
                {
                    AdaptorIsAvailable = false;
                    _logger.Log("Bluetooth adaptor not detected");
                }
            }
            if (AdaptorIsAvailable)
            {
                // Each row holds a port name in column 0 and a description in column 1. A null
                // result ends Start without opening anything.
                _lastPortNames = channel.GetPortNames();

                if (_lastPortNames == null) return;

                if (_lastPortNames.Length > 0)
                {

                    _allCommsChannels = new List<IDeviceCommsChannel>();


					for (int i = 0; i < _lastPortNames.GetLength(0); i++)
					{
						string fname = _lastPortNames[i, 0];
						string cname = _lastPortNames[i, 1];

                        _logger.Log("channel found: " + fname + " " + cname);

					 
                        // Only the row named 0 with description BluetoothAdapter gets a channel.
                        // It replaces the probe in the field, is subscribed before Open, and is
                        // kept for Stop.
                        if (fname == "0" && cname== "BluetoothAdapter")
                        {
                            channel = new BluetoothDeviceCommsChannel(new BluetoothPort("dummy", _logger));

                            channel.PacketRecieved += OnPacketRecieved;
                            _allCommsChannels.Add(channel);
                            channel.Open(fname);
                             
                        }

                    }
                }
            }
        }

         

        public bool IsLocalBluetoothAndAvailable()
        {
            return AdaptorIsAvailable;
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

        public event EventHandler<IDeviceCommsChannel> DeviceLocated;

        /// <summary>
        /// Always returns false. Its only effect is to rerun Start while AdaptorIsAvailable is
        /// false.
        /// </summary>
        public bool NewPosibleDevices() 
        {

            bool retVal = false;

            if (!AdaptorIsAvailable)
            {
                Start();
            }
 
            return retVal;
        }

         
        /// <summary>
        /// DeviceLocated is raised without a null check, so a subscriber must be attached before
        /// Start.
        /// </summary>
        protected void OnPacketRecieved(object sender, PacketRecievedEventArgs packetRecievedEventArgs)
        {
            if ((packetRecievedEventArgs.PacketType == DevicePacketType.PKT_ALIVE) || (packetRecievedEventArgs.PacketType == DevicePacketType.PKT_TABLET_INFO))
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
                _logger.Log("device connnected on  " + channel.Name);
                DeviceLocated(this, sender as IDeviceCommsChannel);
            }
        }

        public void checkDongleConfig()
        {
        }

 

 
    }



}
