namespace SpiroConnect.Common.DataAccess
{
    /// <summary>
    /// Validity of the device's last calibration check, as the number the device info reply
    /// gives (Device.CalibValidity): 1 valid, 0 out of range, -1 unknown (older firmware).
    /// </summary>
    public enum CalibValidity
    {
        Unknown = -1,
        OutOfRange = 0,
        Ok = 1
    }
}
