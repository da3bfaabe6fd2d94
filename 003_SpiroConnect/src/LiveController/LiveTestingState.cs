/*
 * States of a live test, from no device connected to blow complete.
 */
namespace SpiroConnect.LiveController
{
    public enum LiveTestingState
    {
        DeviceNotConnected,
        DeviceConnected,
        WaitingForBlow,
        BlowInProgress,
        BlowComplete    
    }
}
