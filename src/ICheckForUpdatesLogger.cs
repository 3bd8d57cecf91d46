/*
 * Logging sink for update checks; the update manager passes isBold true only for the new-version
 * message.
 */
using System;

namespace Brimerel.Agent.CheckForUpdates.Logic
{
    public interface ICheckForUpdatesLogger
    {
        void Info(string message, bool isBold = false);

        void Diagnostic(string message);

        void Error(Exception ex, string message = null);

        void Warn(string message);
    }
}
