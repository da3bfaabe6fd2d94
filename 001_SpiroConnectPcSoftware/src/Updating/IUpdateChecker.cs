/*
 * Contract for a single call that reports an update check as a bool.
 */
namespace SpiroConnectPcSoftware.Updating
{
    public interface IUpdateChecker
    {
        bool CheckForUpdate();
    }
}
