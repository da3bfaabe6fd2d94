/*
 * Stands in for hardware. Start arms a one-shot Windows Forms timer, and one second later an
 * emulated channel is reported through DeviceLocated. The channel is opened as Test on first use
 * and reused afterward. No port probing or dongle setup takes place.
 */
using System;
using Timer = System.Windows.Forms.Timer;

namespace SpiroConnect.Devices.DeviceLocators
{
    public class EmulatedDeviceLocator : IDeviceLocator
    {
        private readonly Timer _timer;
        private Action _timerAction;
        private EmulatedDeviceCommsChannel channel;
        private bool checkConfig = false;


        public event EventHandler<IDeviceCommsChannel> DeviceLocated;

        public EmulatedDeviceLocator()
        {
            _timer = new Timer();
            _timer.Tick += TimerOnTick;
        }

        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            // Stopping first means each Start produces a single tick. Tick runs on the UI thread.
            _timer.Stop();
            if (_timerAction != null)
            {
            	_timerAction();
            }
        }

        public void Start()
        {
            _timer.Interval = 1000;
            _timerAction = () =>
                               {
                                   if (channel == null)
                                   {
                                       channel = new EmulatedDeviceCommsChannel();
                                       channel.Open("Test");
                                   }
                                   if (DeviceLocated != null)
                                   {
                                       DeviceLocated(this, channel);
                                   }
                               };

            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Always false, so callers polling for new devices never see a change here.
        /// </summary>
        public bool NewPosibleDevices()
        {
            return false;
        }

        public void checkDongleConfig()
        {
            //do nothing
        }

        public bool IsLocalBluetoothAndAvailable()
        {
            return false;
        }

    }
}
