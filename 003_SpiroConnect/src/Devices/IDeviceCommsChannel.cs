using System;
using System.IO.Ports;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using SpiroConnect.Devices.DeviceMessages;

namespace SpiroConnect.Devices
{
    /// <summary>
    /// Lets IDeviceMessage and PacketRecievedEventArgs be used as event arguments.
    /// </summary>
    public delegate void EventHandler<TEventArgs>( object sender,  TEventArgs e);

    /// <summary>
    /// One connection to a device: sends commands and raises decoded packets and messages.
    /// </summary>
    public interface IDeviceCommsChannel
    {
        void SendPacket(DevicePacketType packetType, int length = 0 , byte[] data = null );
        event EventHandler<PacketRecievedEventArgs> PacketRecieved;
        void Open(string name);
        void Close();
        bool IsOpen { get; }
        string Name { get; }
        string Description { get; }


        void AcceptLive(bool value);
        void SendAckPacket();
        void SendNackPacket();
        void SendAlivePacket();
        void deleteDongleEE();
        bool SetDongleName();
        bool ResetBtModule();
        void UnResetBtModule();


        void RequestBatteryVoltage();
        void RequestMac();
        void RequestDeviceInfo();


        void StartForcedLiveTest();
        void StartCalibration();
        void StartRelaxedLiveTest();
        void AbortLiveTest();


        void SendTemperature();
        void RequestTabletInfo();
        void RequestTabletUpload();
        void StartPatientDownload(int patientCount);
        void SendPatient( IPatient patient);
        event EventHandler<IDeviceMessage> MessageRecieved;
        bool IsTabletConnected { get; set; }
    }

    /// <summary>
    /// Values are the type byte on the wire. ACK and NACK match the single-byte replies handled by
    /// Port.
    /// </summary>
    public enum DevicePacketType
    {
        PKT_ALIVE = 0,		//Sent from PC to see if instrument is still alive
        PKT_KILL = 1,		// Sent from PC to instrument, abort transmissionk and wait for character

        PKT_FORCED = 2,		//Sent from PC to indicate that a forced test is requested
        PKT_RELAXED = 3,		//Sent from PC to indicate that a relaxed test is requested
        PKT_CAL = 4,

        PKT_CAL_RESULTS = 5,
        PKT_CAL_CHECK = 6,
        PKT_CAL_UPDATE = 7,

        PKT_RESULTS = 15,			//Sent from instrument to PC containing results
        PKT_REQ_VOLTS = 16,		// Request from PC for battery voltage
        PKT_VOLTS = 17,			// Contains battery voltage
        PKT_REQ_INFO = 18,		// Request from PC for device info
        PKT_INFO = 19,			// Contains device info
        PKT_END_BLOW = 20,		// Flags the the manoeuvre has ended
        PKT_SET_TEMP = 21,

        PKT_GET_MAC = 100,
        PKT_TABLET_INFO = 150,
        PKT_PULSES = 105,


        PKT_REQ_TABLET_UPLOAD = 151,
        PKT_TABLET_UPLOAD = 152,

        PKT_TABLET_UNMARKEXAMS = 153,

        PKT_TABLET_PATIENT = 154,
        PKT_TABLET_PATIENT_DOWNLOAD_DETAILS = 155,

        PKT_TABLET_ACKPROMPT = 156,
        
        ACK = 251,
        NACK = 248
    }

    public enum EmulatedBlowType
    {
        GoodBlow,
    }

 
}
