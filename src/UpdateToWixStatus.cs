/*
 * Update outcomes sent to UpdaterArgs.UpdateStatus and OnUpgradeStatusChanged listeners.
 */
namespace Brimerel.Agent.CheckForUpdates.Logic
{
    public enum UpdateToWixStatus
    {
        Starting,
        UpdateCancelled,
        UpgradeComplete
    }
}
