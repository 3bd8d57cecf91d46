/*
 * Per-check options and callbacks; UpdateManager keeps the instance so its asynchronous download
 * handler can use Environment and UpdateStatus.
 */
using System;

namespace Brimerel.Agent.CheckForUpdates.Logic
{
    public class UpdaterArgs
    {
        public bool IsManuallyTriggered { get; set; }

        public bool IsStartedFromSquirrel { get; set; }

        public Action RequestApplicationShutdown;
        
        public Action<UpdateToWixStatus> UpdateStatus { get; set; }

        public string Environment { get; set; }
    }
}
