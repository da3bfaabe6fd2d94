namespace SpiroConnect.Devices
{
    using LorveTor.Business;
    using LorveTor.Common;
    using SpiroConnect.Common;
    using SpiroConnect.Devices.DeviceMessages;
    using System;
    using System.IO.Ports;

    /// <summary>
    /// Represents an occurrence of communication with a device.
    /// </summary>
    public class SerialDeviceCommsChannel : IDeviceCommsChannel
    {
        // The port that is being used to communicate
        protected Port _port;

        #region IDeviceCommsChannel Members
        public event EventHandler<IDeviceMessage> MessageRecieved;

        /// <summary>
        /// Get whether a tablet is connected
        /// </summary>
        public bool IsTabletConnected { get; set; }

        /// <summary>
        /// Create an instance of SerialDeviceCommsChannel.
        /// </summary>
        public SerialDeviceCommsChannel(Port port)
        {
            _port = port;
            // The handler is attached for the life of the port and is never detached here, so the
            // port keeps this channel reachable.
            _port.messageReceived += new Port.MessageReceived(SerialMessageReceived);
        }

        private void SerialMessageReceived(Port.PacketData packetData)
        {
            // Every incoming packet is dropped unless PacketRecieved or MessageRecieved has a
            // subscriber.
            if (PacketRecieved != null || MessageRecieved != null)
            {
                PacketRecievedEventArgs prea = new PacketRecievedEventArgs((DevicePacketType)packetData.type, packetData.len, packetData.data);
                // The live flag is checked before the packet type, so a live packet goes out as
                // live data whatever its type byte says.
                if (packetData.live == true)
                {
                    IDeviceMessage dm = new LiveDataDeviceMessage(packetData.len, packetData.data);

                    if(MessageRecieved != null)
                    {
                        MessageRecieved(this, dm);
                    }
                }
                else if (prea.PacketType == DevicePacketType.PKT_RESULTS)
                {
                    // Forced-test results go to MessageRecieved instead of PacketRecieved.
                    IDeviceMessage dm = new ForcedResultsDeviceMessage(prea.PacketType, packetData.len, packetData.data);

                    if (MessageRecieved != null)
                    {
                        MessageRecieved(this, dm);
                    }
                }
                else
                {
                    // Only packets that are neither live nor results reach PacketRecieved, so
                    // IsLiveData is always false here.
                    prea.IsLiveData = packetData.live;
                    if (PacketRecieved != null)
                    {
                        PacketRecieved(this, prea);
                    }
                }
            }
        }
        #endregion

        #region IDevice Members
        public event EventHandler<PacketRecievedEventArgs> PacketRecieved;

        public void SendPacket(DevicePacketType packetType, int length = 0, byte[] data = null)
        {
            // A zero length sends a one-byte payload of 0x01 with a declared length of 0 and
            // ignores any data passed in. A nonzero length sends data as given, so it must be
            // non-null and at least that long.
            if (length == 0)
            {
                byte[] dat = new byte[] { 0x01 };
                _port.sendMessage((byte)packetType, 0, dat);
            }
            else
            {
                _port.sendMessage((byte)packetType, length, data);
            }
        }

        /// <summary>
        /// Open communication with the device on the specified port.
        /// </summary>
        public void Open(string name)
        {
            // The name argument is ignored; the port passed to the constructor decides what is
            // opened.
            _port.Open();
        }

        /// <summary>
        /// Close communication with the device.
        /// </summary>
        public void Close()
        {
            _port.close();
        }

        /// <summary>
        /// Get whether the device is open.
        /// </summary>
        public bool IsOpen
        {
            get { return _port.getIsOpen(); }
        }

        /// <summary>
        /// Get the name of the device.
        /// </summary>
        public string Name
        {
            get { return _port.getName(); }
        }

        /// <summary>
        /// Get the description of the device.
        /// </summary>
        public string Description
        {
            get { return ""; }
        }

        /// <summary>
        /// This sets whether the port passes live samples on; without it, live packets may not
        /// reach the events above.
        /// </summary>
        public void AcceptLive(bool value)
        {
            _port.acceptLive(value);
        }

        public void SendAlivePacket()
        {
            this.SendPacket(DevicePacketType.PKT_ALIVE, 0, null);
        }

        public void RequestBatteryVoltage()
        {
            this.SendPacket(DevicePacketType.PKT_REQ_VOLTS, 0, null);
        }

        public void RequestMac()
        {
            this.SendPacket(DevicePacketType.PKT_GET_MAC, 0, null);
        }

        public void RequestDeviceInfo()
        {
            this.SendPacket(DevicePacketType.PKT_REQ_INFO, 0, null);
        }

        public void StartCalibration()
        {
            this.SendPacket(DevicePacketType.PKT_CAL, 0, null);
        }

        public void StartForcedLiveTest()
        {
            this.SendPacket(DevicePacketType.PKT_FORCED, 0, null);
        }

        public void StartRelaxedLiveTest()
        {
            this.SendPacket(DevicePacketType.PKT_RELAXED, 0, null);
        }

        public void AbortLiveTest()
        {
            // Ending the blow is how a live test is aborted.
            this.SendPacket(DevicePacketType.PKT_END_BLOW, 0, null);
        }

        public void SendTemperature()
        {
            // This sends no temperature value, only the zero-length default payload.
            this.SendPacket(DevicePacketType.PKT_SET_TEMP, 0, null);
        }

        #endregion

        public void SendAckPacket()
        {
            _port.sendACK();
        }

        public void SendNackPacket()
        {
            _port.sendNACK();
        }

        /// <summary>
        /// A plain serial link has no dongle EEPROM, so there is nothing to erase.
        /// </summary>
        public void deleteDongleEE()
        {
        }

        /// <summary>
        /// A plain serial link has no dongle to rename.
        /// </summary>
        public bool SetDongleName()
        {
            return false;
        }

        /// <summary>
        /// A plain serial link has no Bluetooth module to reset.
        /// </summary>
        public bool ResetBtModule()
        {
            return false;
        }

        public void UnResetBtModule()
        {
        }

        public void RequestTabletInfo()
        {
            this.SendPacket(DevicePacketType.PKT_TABLET_INFO, 0, null);
        }

        public void RequestTabletUpload()
        {
            this.SendPacket(DevicePacketType.PKT_REQ_TABLET_UPLOAD, 0, null);
        }

        /// <summary>
        /// Announces the number of patients that follow, in the format of TabletDataFormat.
        /// </summary>
        public void StartPatientDownload(int patientCount)
        {
            var data = TabletDataFormat.EncodePatientCount(patientCount);
            this.SendPacket(DevicePacketType.PKT_TABLET_PATIENT_DOWNLOAD_DETAILS, data.Length, data);
        }

        public void SendPatient(IPatient patient)
        {
            var data = TabletDataFormat.EncodePatient(patient);
            this.SendPacket(DevicePacketType.PKT_TABLET_PATIENT, data.Length, data);
        }
    }
}
