/*
 * Contract shared by the locators: start and stop a search, poll for port changes, and report the
 * found channel.
 */
using System;

namespace SpiroConnect.Devices.DeviceLocators
{
    public interface IDeviceLocator
    {
        event EventHandler<IDeviceCommsChannel> DeviceLocated;

        void Start();
        void Stop();
        bool NewPosibleDevices();
        void checkDongleConfig();
        bool IsLocalBluetoothAndAvailable();
    }
}
