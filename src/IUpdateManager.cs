/*
 * Contract for comparing the cloud release with the installed agent, downloading and launching the
 * installer, and reporting progress through OnUpgradeStatusChanged.
 */
using System;

namespace Brimerel.Agent.CheckForUpdates.Logic
{
    public interface IUpdateManager
    {
        event Action<UpgradeStatusEventArgs, string> OnUpgradeStatusChanged;
        void CheckForWixUpdates(UpdaterArgs updaterArgs);

        bool IsUpgradeRequired();

        bool IsCheckingForUpdates { get; }
        bool IsApplyingUpdate { get; }
        Version GetCloudVersion();
        void KickOffInstaller();
    }
}
