using System;
using System.IO;
using LorveTor.Common.Logging;

namespace SpiroConnect.Devices
{
    /// <summary>
    /// Serial link to a device paired with the PC's own Bluetooth adaptor. A paired serial-port
    /// profile link is a serial device (on Linux /dev/rfcommN, bound with "rfcomm bind"), so the
    /// framing is Port's. The constructor throws when no adaptor or no bound link exists, which
    /// BluetoothDeviceLocator reports as "Bluetooth adaptor not detected".
    /// </summary>
    public class BluetoothPort : Port
    {
        private const string AdaptorFolder = "/sys/class/bluetooth";

        public BluetoothPort(string name, ILogger logger)
            : base(FindLinkDevice())
        {
            logger.Log("Bluetooth link " + getName());
        }

        /// <summary>
        /// Returns the first bound Bluetooth serial link, or throws when there is no adaptor or no
        /// link.
        /// </summary>
        private static string FindLinkDevice()
        {
            if (!Directory.Exists(AdaptorFolder) || Directory.GetDirectories(AdaptorFolder, "hci*").Length == 0)
                throw new InvalidOperationException("No Bluetooth adaptor");

            var links = Directory.GetFiles("/dev", "rfcomm*");
            if (links.Length == 0)
                throw new InvalidOperationException("No Bluetooth serial link is bound");

            Array.Sort(links);
            return links[0];
        }
    }
}
