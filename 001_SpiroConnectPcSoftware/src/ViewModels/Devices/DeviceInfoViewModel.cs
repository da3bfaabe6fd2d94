/*
 * Holds display strings for a device information panel. The constructor fills every field with
 * placeholders and announces them. SetDevice replaces the values only when the given device
 * reports that it is connected, and otherwise leaves the previous values in place.
 */
using System.Globalization;
using LorveTor.Common;
using LorveTor.Wpf.Mvvm;

using SpiroConnect.Devices;

using System.Windows;


namespace SpiroConnectPcSoftware.ViewModels.Devices
{
    public class DeviceInfoViewModel : ViewModelBase
    {
        private readonly IResourceProvider rp;

        public string PcbSerialNumber { get; set; }
        public string FirmwareRevision { get; set; }
        public string SerialNumber { get; set; }
        public string ConnectionStatus { get; set; }
        public string LastCalibrationCheck { get; set; }
        public string Temperature { get; set; }

        public DeviceInfoViewModel(IResourceProvider resProv)
        {
            rp = resProv;
            ConnectionStatus = "Not Connected";
            SerialNumber = "-";
            FirmwareRevision = "-";
            PcbSerialNumber = "-";
            LastCalibrationCheck = "-";
            Temperature = "-";
            NotifyPropertyChanged("");

        }

        public void SetDevice(Device device)
        {
            // Connection is checked on the device passed in, while every value shown is read from
            // Device.Instance.
            if (device.isConnected())
            {
                ConnectionStatus = Device.Instance.description;
                // Drops the first seven characters of the serial, so a 12-character serial keeps
                // its last five. A serial shorter than seven characters makes Substring throw.
                SerialNumber = Device.Instance.serialNumber.Substring(7);
                FirmwareRevision = Device.Instance.firmwareRevision;
                PcbSerialNumber = Device.Instance.pcbserialNumber;
                string CalibValidityString = "";
                // CalibValidity 1 appends the OK text, 0 appends the out-of-range text, and any
                // other value appends nothing.
                if (Device.Instance.CalibValidity == 1)
                {
                    CalibValidityString = " - " + rp.GetString("CalibrationResultOk");
                }
                else if (Device.Instance.CalibValidity == 0)
                {
                    CalibValidityString = " - " + rp.GetString("CalibrationResultOutOfRange");
                }
                else
                {
                    CalibValidityString = "";
                }
                LastCalibrationCheck = Device.Instance.lastCalibCheckDate.ToString("U") + CalibValidityString;
                // Invariant culture keeps the same number format whatever the user's locale.
                Temperature = Device.Instance.sensorTemp.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
