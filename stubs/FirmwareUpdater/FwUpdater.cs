// Stand-in for the maker's firmware flasher FirmwareUpdater.FwUpdater (the library that talks to
// the spirometer's bootloader and writes the bundled firmware image), which cannot be had here.
// It holds only the members CheckForFirmwareUpdatesViewModel calls. With no bootloader link it
// flashes nothing: it asks for the unit to be switched on and connected, and a forced update ends
// with the unexpected-error message. Status texts come from the program's own resources.
using System;
using LorveTor.Common;

namespace FirmwareUpdater
{
    /// <summary>
    /// Checks the connected unit's firmware and updates it; reports its state through
    /// <see cref="Status"/> and <see cref="FwUpdateProgress"/>.
    /// </summary>
    public class FwUpdater
    {
        private readonly IResourceProvider rp;
        private bool exited;

        /// <summary>
        /// Raised when <see cref="FwUpdateProgress"/> changes.
        /// </summary>
        public event EventHandler FwUpdateProgressChanged;

        /// <summary>
        /// Raised when <see cref="Status"/> changes.
        /// </summary>
        public event EventHandler StatusChanged;

        /// <summary>
        /// Progress of the update as text, empty while nothing is written.
        /// </summary>
        public string FwUpdateProgress { get; private set; }

        /// <summary>
        /// Localised text of the current step.
        /// </summary>
        public string Status { get; private set; }

        /// <param name="rp">Source of the localised status texts.</param>
        public FwUpdater(IResourceProvider rp)
        {
            this.rp = rp;
            FwUpdateProgress = string.Empty;
            Status = string.Empty;
        }

        /// <summary>
        /// Waits for the unit to report its firmware version; here no unit can reach the flasher,
        /// so the status asks for it to be switched on and connected.
        /// </summary>
        public void WaitForFirmwareVersionThenContinue()
        {
            if (exited)
                return;
            SetProgress(string.Empty);
            SetStatus(rp.GetString("FwUpdateSwitchOnConnectWireless"));
        }

        /// <summary>
        /// Forces an update whatever the versions; with no bootloader link it fails.
        /// </summary>
        public void Force_Update()
        {
            if (exited)
                return;
            SetProgress(string.Empty);
            SetStatus(rp.GetString("FwUpdateUnexpectedError"));
        }

        /// <summary>
        /// Stops the updater; no further status is reported.
        /// </summary>
        public void Exit()
        {
            exited = true;
        }

        private void SetStatus(string status)
        {
            Status = status;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SetProgress(string progress)
        {
            FwUpdateProgress = progress;
            FwUpdateProgressChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
