/*
 * Connection states; Unknown is zero, so it is the default before any state is set.
 */
namespace SpiroConnectPcSoftware.ViewModels.General
{
    public enum DeviceConnectionState
    {
        Unknown,
        Disconnected,
        Connected

    }
}
