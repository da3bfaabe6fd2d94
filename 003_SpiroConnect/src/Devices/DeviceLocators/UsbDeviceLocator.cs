/*
 * Searches USB serial adapters for a dongle. Start uses a probe channel to list ports as rows of
 * name and description. It opens a channel on each row whose description starts with FT230X Basic
 * UART or contains 232, and runs a one-time setup if checkDongleConfig asked for one. On rows
 * matching a seven-and-three character pattern it calls deleteDongleEE instead. The first alive or
 * tablet-info packet keeps that channel, closes the rest, renames it when its name lacks the
 * SpiroDo prefix, and raises DeviceLocated.
 */
using System;
using System.Collections.Generic;
using LorveTor.Common.Logging;

namespace SpiroConnect.Devices.DeviceLocators
{
    public class UsbDeviceLocator : IDeviceLocator
    {
        List<IDeviceCommsChannel> _allCommsChannels;
        private string[,] _lastPortNames;
        /// <summary>
        /// Probe channel, created on the first Start. It lists ports, becomes the channel for the
        /// first matched adapter, and is reused by NewPosibleDevices, so Start must run before that
        /// call.
        /// </summary>
        UsbDeviceCommsChannel channel;
        /// <summary>
        /// Set by checkDongleConfig and cleared by the first dongle that reaches a setup branch, so
        /// one request configures at most one dongle.
        /// </summary>
        bool checkConfig = false;

        private readonly ILogger _logger;

        public UsbDeviceLocator(ILogger logger)
        {
            _logger = logger;
        }

        public void Start()
        {
            if (channel == null)
            {
                channel = new UsbDeviceCommsChannel(new UsbPort("dummy", _logger));
            }

            _lastPortNames = channel.GetPortNames();

            // With no row list nothing is opened, and _allCommsChannels keeps its previous value.
            if (_lastPortNames == null) return;

            if (_lastPortNames.Length > 0)
            {
                _allCommsChannels = new List<IDeviceCommsChannel>();
                // Counts matched adapters. The first reuses the probe channel and each later one
                // gets a new channel, so a second match builds a fresh one.
                int dongle = 0;


                for (int i = 0; i < _lastPortNames.GetLength(0); i++)
                {
                    string fname = _lastPortNames[i, 0];
                    string cname = _lastPortNames[i, 1];
                    
                    _logger.Log("channel found: " + fname + " " + cname);

                    // Rows with an empty name skip the adapter test but still reach the check
                    // below.
                    if ( fname != "")
                    {
                        if (cname.StartsWith("FT230X Basic UART") || cname.Contains("232"))
                        {
                            if (++dongle > 1)
                            {
                                channel = new UsbDeviceCommsChannel(new UsbPort("dummy", _logger));
                            }

                            channel.PacketRecieved += OnPacketRecieved;
                            _allCommsChannels.Add(channel);
                            channel.Open(fname);
                            //restart BT to set new name
                            if (channel.Name.StartsWith("SpiroDo2"))
                            {
                                if (checkConfig)
                                {
                                    checkConfig = false;
                                    if (channel.ResetBtModule())
                                    {
                                        // Blocks the calling thread for 800 ms between reset and
                                        // release. Release runs only if the reset call returned
                                        // true.
                                        System.Threading.Thread.Sleep(800);

                                        channel.UnResetBtModule();
                                    }
                                }
                            }
                            else if (channel.Name.StartsWith("SpiroDo3"))
                            {
                                if (checkConfig)
                                {
                                    checkConfig = false;
                                    Device.Instance.ConfiguringDongle(12);
                                }
                            }
                            else if (channel.Name.StartsWith("SpiroDo4"))
                            {
                                if (checkConfig)
                                {
                                    checkConfig = false;
                                    Device.Instance.ConfiguringDongle(12);
                                }
                            }
                            else if (channel.Description.Contains("232"))
                            {
                                if (checkConfig)
                                {
                                    checkConfig = false;
                                    Device.Instance.ConfiguringDongle(12);
                                }
                            }

                            // A matched adapter row sets FTDIexists and skips the deleteDongleEE
                            // check below.
                            Device.Instance.FTDIexists = true;
                            continue;
                        }
                    }

                    //               delete EE variables Tablet or pairing
                    if ((fname.Length == 7) && (cname.Length == 3))
                    {

                        // Example: name ABCD123 with description 123 passes, because removing the
                        // first four characters leaves 123. A six-character name fails the length
                        // test.
                        if (fname.EndsWith(cname))
                        {

                            string t1 = fname.Remove(0, 4);
                            if (cname.CompareTo(t1) == 0)
                            {
                                // Until an adapter has matched, the probe channel is reused; after
                                // that a new channel is built rather than reopening a dongle
                                // channel.
                                var eeChannel = dongle > 0 ? new UsbDeviceCommsChannel(new UsbPort("dummy", _logger)) : channel;
                                eeChannel.Open(fname);
                                eeChannel.deleteDongleEE();
                            }
                        }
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

        public event EventHandler<IDeviceCommsChannel> DeviceLocated;

        public bool NewPosibleDevices()
        {

            bool retVal = false;

            // Compares only the name column, row by row in order, so COM3 becoming COM4 in the
            // same row reports a change, while description changes never do.
            var latestPortNames = channel.GetPortNames();

            if (latestPortNames == null || _lastPortNames == null)
            {
                // Reference inequality gives true when exactly one list is null and false when
                // both are.
                retVal = latestPortNames != _lastPortNames;
            }
            else if (latestPortNames.Length != _lastPortNames.Length)
            {
                //changes detected
                retVal = true;
            }
            else
            {
                for (int i = 0; i < latestPortNames.GetLength(0); i++)
                {
                    if (latestPortNames[i, 0] != _lastPortNames[i, 0])
                    {
                        retVal = true;
                    }
                }
            }

            return retVal;
        }

         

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
                        else
                        {
                            // Only the kept channel is renamed, and only if its name does not
                            // already start with SpiroDo.
                            if (!channel.Name.StartsWith("SpiroDo"))
                                channel.SetDongleName();
                        }
                    }
                }
                _logger.Log("device connnected on  " + channel.Name);
                DeviceLocated(this, sender as IDeviceCommsChannel);
            }
        }

        public void checkDongleConfig()
        {
            // Only arms the flag; the setup itself happens in the next Start.
            checkConfig = true;
        }

        public bool IsLocalBluetoothAndAvailable()
        {
            return false;
        }
    }
}
