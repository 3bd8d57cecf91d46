/*
 * Runs one manually triggered update check from the command line and keeps the process alive until
 * the update ends. Main checks for two arguments and installs MainThreadContext as the current
 * synchronization context. It then starts the check and pumps that context's queue on the main
 * thread. ReleasePaths derives the manifest and installer URLs from the base URL, and
 * ConsoleLogger prints each log call. The status event handler sets the flag that, together with
 * IsApplyingUpdate, ends the pump loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Brimerel.Agent.CheckForUpdates.Logic;

namespace CheckForUpdates
{
    // The library's caller: a manual check for updates against a release server.
    // Usage: CheckForUpdates <release base URL> <updates folder>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: CheckForUpdates <release base URL> <updates folder>");
                // Exit code 2 means wrong usage; every run that gets past this returns 0, whatever
                // the check's outcome.
                return 2;
            }

            // Like a UI thread, the main thread runs the download's completion, so the program ends after the installer is started.
            var mainThread = new MainThreadContext();
            // The context is set before the check starts, so it is already current on this thread
            // while CheckForWixUpdates runs.
            SynchronizationContext.SetSynchronizationContext(mainThread);

            var ended = false;
            var manager = new UpdateManager(new ConsoleLogger(), new ReleasePaths(args[0], Path.GetFullPath(args[1])));
            manager.OnUpgradeStatusChanged += (e, error) =>
            {
                Console.WriteLine("Event: " + e.UpgradeStatus + (error == null ? "" : " (" + error + ")"));
                // Only a Starting event keeps the loop going; any other status counts as the end.
                ended = e.UpgradeStatus != UpdateToWixStatus.Starting;
            };
            manager.CheckForWixUpdates(new UpdaterArgs
            {
                IsManuallyTriggered = true,
                Environment = "Production",
                UpdateStatus = status => Console.WriteLine("Status: " + status)
            });

            // The flags are only checked between work items, and RunNext blocks until something is
            // posted.
            while (manager.IsApplyingUpdate && !ended)
            {
                mainThread.RunNext();
            }
            return 0;
        }
    }

    public sealed class MainThreadContext : SynchronizationContext
    {
        /// <summary>
        /// This is an unbounded queue: Post may add to it from any thread, and RunNext takes from
        /// it on the pumping thread.
        /// </summary>
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        /// <summary>
        /// Only Post is overridden, so Send keeps the base behaviour of running the callback
        /// directly on the caller.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object state)
        {
            _work.Add(() => callback(state));
        }

        public void RunNext()
        {
            // Blocks until an item is queued, then runs it on the calling thread; an exception
            // from the callback reaches the caller.
            _work.Take()();
        }
    }

    public sealed class ConsoleLogger : ICheckForUpdatesLogger
    {
        /// <summary>
        /// isBold is ignored.
        /// </summary>
        public void Info(string message, bool isBold = false) => Console.WriteLine("Info: " + message);

        public void Diagnostic(string message) => Console.WriteLine("Diagnostic: " + message);

        /// <summary>
        /// A null message prints as "Error: : " followed by the exception message.
        /// </summary>
        public void Error(Exception ex, string message = null) => Console.WriteLine("Error: " + message + ": " + ex.Message);

        public void Warn(string message) => Console.WriteLine("Warn: " + message);
    }

    // Manifest and installer under the release base URL; each download in "<environment>_<version>" under the updates folder.
    public sealed class ReleasePaths : IAgentUpdaterPaths
    {
        public ReleasePaths(string releaseBaseUrl, string updatesPath)
        {
            ReleasesManifestUrl = new Uri(new Uri(releaseBaseUrl), "manifest.txt").ToString();
            AgentInstallerUrl = new Uri(new Uri(releaseBaseUrl), "AgentInstaller.exe").ToString();
            UpdatesPath = updatesPath;
        }

        public string AgentInstallerUrl { get; }

        public string ReleasesManifestUrl { get; }

        public string UpdatesPath { get; }

        /// <summary>
        /// For example, ("Prod", "2.0.0") gives &lt;updates folder&gt;/Prod_2.0.0.
        /// </summary>
        public string DownloadInstallerPath(string env, string ver) => Path.Combine(UpdatesPath, env + "_" + ver);
    }
}
