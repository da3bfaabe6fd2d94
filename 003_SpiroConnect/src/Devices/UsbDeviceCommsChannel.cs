namespace SpiroConnect.Devices
{
    using LorveTor.Business;
    using SpiroConnect.Devices.DeviceMessages;

    /// <summary>
    /// Communication with a device through an FTDI USB dongle (UsbPort). Packets are mapped as in
    /// SerialDeviceCommsChannel; pulse packets become PulseInfoDeviceMessages.
    /// </summary>
    public class UsbDeviceCommsChannel : IDeviceCommsChannel
    {
        // The port that is being used to communicate
        protected UsbPort _port;

        public event EventHandler<IDeviceMessage> MessageRecieved;

        public event EventHandler<PacketRecievedEventArgs> PacketRecieved;

        /// <summary>
        /// Whether the far end of the dongle is the companion tablet. It follows the heartbeat that
        /// arrives: PKT_TABLET_INFO from a tablet, PKT_ALIVE from a meter.
        /// </summary>
        public bool IsTabletConnected { get; set; }

        /// <summary>
        /// Create an instance of UsbDeviceCommsChannel.
        /// </summary>
        public UsbDeviceCommsChannel(UsbPort port)
        {
            _port = port;
            _port.messageReceived += new UsbPort.MessageReceived(UsbMessageReceived);
        }

        private void UsbMessageReceived(UsbPort.PacketData packetData)
        {
            if (packetData.live)
            {
                MessageRecieved?.Invoke(this, new LiveDataDeviceMessage(packetData.len, packetData.data));
                return;
            }

            var packetType = (DevicePacketType)packetData.type;
            if (packetType == DevicePacketType.PKT_RESULTS)
            {
                MessageRecieved?.Invoke(this, new ForcedResultsDeviceMessage(packetType, packetData.len, packetData.data));
            }
            else if (packetType == DevicePacketType.PKT_PULSES)
            {
                MessageRecieved?.Invoke(this, new PulseInfoDeviceMessage(packetType, packetData.len, packetData.data));
            }
            else
            {
                if (packetType == DevicePacketType.PKT_ALIVE)
                    IsTabletConnected = false;
                else if (packetType == DevicePacketType.PKT_TABLET_INFO)
                    IsTabletConnected = true;

                PacketRecieved?.Invoke(this, new PacketRecievedEventArgs(packetType, packetData.len, packetData.data));
            }
        }

        /// <summary>
        /// Rows of [FTDI serial number, description] for every FTDI device present.
        /// </summary>
        public string[,] GetPortNames()
        {
            return _port.GetPortNames();
        }

        public void SendPacket(DevicePacketType packetType, int length = 0, byte[] data = null)
        {
            // As on the serial link, a zero length sends a one-byte payload of 0x01 with a declared
            // length of 0.
            if (length == 0)
            {
                _port.sendMessage((byte)packetType, 0, new byte[] { 0x01 });
            }
            else
            {
                _port.sendMessage((byte)packetType, length, data);
            }
        }

        /// <summary>
        /// Opens the FTDI device with the given serial number.
        /// </summary>
        public void Open(string name)
        {
            _port.Open(name);
        }

        public void Close()
        {
            _port.close();
        }

        public bool IsOpen
        {
            get { return _port.getIsOpen(); }
        }

        /// <summary>
        /// The FTDI serial number of the dongle.
        /// </summary>
        public string Name
        {
            get { return _port.getName(); }
        }

        public string Description
        {
            get { return _port.getDescription(); }
        }

        public void AcceptLive(bool value)
        {
            _port.acceptLive(value);
        }

        public void SendAckPacket()
        {
            _port.sendACK();
        }

        public void SendNackPacket()
        {
            _port.sendNACK();
        }

        public void SendAlivePacket()
        {
            SendPacket(DevicePacketType.PKT_ALIVE);
        }

        public void deleteDongleEE()
        {
            _port.deleteDongleEE();
        }

        public bool SetDongleName()
        {
            return _port.SetDongleName();
        }

        public bool ResetBtModule()
        {
            return _port.ResetBtModule();
        }

        public void UnResetBtModule()
        {
            _port.UnResetBtModule();
        }

        public void RequestBatteryVoltage()
        {
            SendPacket(DevicePacketType.PKT_REQ_VOLTS);
        }

        public void RequestMac()
        {
            SendPacket(DevicePacketType.PKT_GET_MAC);
        }

        public void RequestDeviceInfo()
        {
            SendPacket(DevicePacketType.PKT_REQ_INFO);
        }

        public void StartForcedLiveTest()
        {
            SendPacket(DevicePacketType.PKT_FORCED);
        }

        public void StartCalibration()
        {
            SendPacket(DevicePacketType.PKT_CAL);
        }

        public void StartRelaxedLiveTest()
        {
            SendPacket(DevicePacketType.PKT_RELAXED);
        }

        public void AbortLiveTest()
        {
            SendPacket(DevicePacketType.PKT_END_BLOW);
        }

        public void SendTemperature()
        {
            SendPacket(DevicePacketType.PKT_SET_TEMP);
        }

        public void RequestTabletInfo()
        {
            SendPacket(DevicePacketType.PKT_TABLET_INFO);
        }

        public void RequestTabletUpload()
        {
            SendPacket(DevicePacketType.PKT_REQ_TABLET_UPLOAD);
        }

        public void StartPatientDownload(int patientCount)
        {
            var data = TabletDataFormat.EncodePatientCount(patientCount);
            SendPacket(DevicePacketType.PKT_TABLET_PATIENT_DOWNLOAD_DETAILS, data.Length, data);
        }

        public void SendPatient(IPatient patient)
        {
            var data = TabletDataFormat.EncodePatient(patient);
            SendPacket(DevicePacketType.PKT_TABLET_PATIENT, data.Length, data);
        }
    }
}
