// Stand-in for FTDI's FTD2XX_NET wrapper (class FTDI over the D2XX driver FTD2XX.DLL), which
// cannot be had here. It holds only the members UsbPort calls and behaves as a machine with no FTDI
// device attached: the device list is empty, opening fails with FT_DEVICE_NOT_FOUND, and every
// operation on the unopened device returns FT_DEVICE_NOT_OPENED.
using System;

namespace FTD2XX_NET
{
    /// <summary>
    /// An FTDI device handle. With no device present it never opens.
    /// </summary>
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 0x08;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0x00;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0x00;
        }

        public class FT_FLOW_CONTROL
        {
            public const ushort FT_FLOW_RTS_CTS = 0x0100;
        }

        public class FT_EXCEPTION : Exception
        {
            public FT_EXCEPTION(string message) : base(message)
            {
            }
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
            public string Description;
        }

        public class FT232R_EEPROM_STRUCTURE
        {
            public string SerialNumber;
        }

        public class FT_XSERIES_EEPROM_STRUCTURE
        {
            public string SerialNumber;
            public byte Cbus3;
            public byte ACDriveCurrent;
            public bool PullDownEnable;
        }

        /// <summary>
        /// Always false in this stub, whatever has been called, unlike the wrapper, which reports
        /// whether a device handle is held.
        /// </summary>
        public bool IsOpen
        {
            get { return false; }
        }

        /// <summary>
        /// Gives zero without asking the D2XX driver, unlike the wrapper, which reports how many
        /// FTDI devices are attached.
        /// </summary>
        public FT_STATUS GetNumberOfDevices(ref uint devCount)
        {
            devCount = 0;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Fills the caller's array with one node per device; there are none.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Ignores the serial number and never opens, unlike the wrapper, which opens the attached
        /// device with that serial number.
        /// </summary>
        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS Close()
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS ResetPort()
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS CyclePort()
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Purge(uint purgemask)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBitMode(byte Mask, byte BitMode)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            RxQueue = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// Reads nothing and leaves the buffer untouched, unlike the wrapper, which reads up to
        /// numBytesToRead bytes from an open device.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Write(byte[] dataBuffer, uint numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetSerialNumber(ref string SerialNumber)
        {
            SerialNumber = string.Empty;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS GetDescription(ref string Description)
        {
            Description = string.Empty;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS ReadXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS WriteXSeriesEEPROM(FT_XSERIES_EEPROM_STRUCTURE eeX)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS EEUserAreaSize(ref uint UASize)
        {
            UASize = 0;
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS EEWriteUserArea(byte[] UserAreaDataBuffer)
        {
            return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }
    }
}
