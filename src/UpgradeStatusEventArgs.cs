/*
 * Carries the UpdateToWixStatus value raised through OnUpgradeStatusChanged; the error text
 * travels as the event's separate string argument.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Brimerel.Agent.CheckForUpdates.Logic
{
    [ExcludeFromCodeCoverage]
    public class UpgradeStatusEventArgs : EventArgs
    {
        public UpgradeStatusEventArgs(UpdateToWixStatus upgradeStatus)
        {
            UpgradeStatus = upgradeStatus;
        }

        public UpdateToWixStatus UpgradeStatus { get; set; }
    }
}
