/*
 * xUnit tests that drive UpdateManager against a ReleaseServer, a fresh temporary updates folder
 * and the AgentInstaller.exe from the test output. The class is its own logger, so log lines,
 * status callbacks and events all land in _seen in arrival order. Tests assert on that sequence.
 * Release sets the manifest, PlaceInstalledAgent puts a 1.0.0 assembly at the install path, and
 * InstallerStarts polls the log the installer appends beside itself. xUnit creates an instance per
 * test, and Dispose removes the server, the installed agent and the updates folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CheckForUpdates;
using Xunit;

namespace Brimerel.Agent.CheckForUpdates.Logic.Tests
{
    // All in one class, so the tests run one after another: some place the installed agent in the working directory.
    public class UpdateManagerTests : ICheckForUpdatesLogger, IDisposable
    {
        /// <summary>
        /// Tests that call PlaceInstalledAgent write this file; without it, no agent counts as
        /// installed.
        /// </summary>
        private const string InstalledAgent = @"C:\Program Files\Brimerel\InstConnectAgent\InstrumentAgentService\Brimerel.Agent.Service.exe";
        private const string EnvironmentName = "Prod";
        /// <summary>
        /// These bytes are served by default and are also used to repair a damaged download.
        /// </summary>
        private static readonly string InstallerBuild = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentInstaller.exe");
        private readonly ReleaseServer _server = new ReleaseServer();
        private readonly ConcurrentQueue<string> _seen = new ConcurrentQueue<string>();
        private readonly ReleasePaths _paths;
        private readonly UpdateManager _manager;
        private readonly UpdaterArgs _args;

        public UpdateManagerTests()
        {
            // A GUID in "N" format gives each instance its own folder name; the folder itself is
            // not created here.
            _paths = new ReleasePaths(_server.Url, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            _manager = new UpdateManager(this, _paths);
            // A null error leaves a trailing space, as in "Event Starting ".
            _manager.OnUpgradeStatusChanged += (e, error) => _seen.Enqueue("Event " + e.UpgradeStatus + " " + error);
            // Tests mutate this shared instance, e.g. to set IsStartedFromSquirrel or
            // IsManuallyTriggered.
            _args = new UpdaterArgs { Environment = EnvironmentName, UpdateStatus = status => _seen.Enqueue("Status " + status) };
            // Tests that need a failed download replace or remove this entry.
            _server.Files["AgentInstaller.exe"] = File.ReadAllBytes(InstallerBuild);
        }

        void ICheckForUpdatesLogger.Info(string message, bool isBold) => _seen.Enqueue("Info " + message);

        void ICheckForUpdatesLogger.Diagnostic(string message) => _seen.Enqueue("Diagnostic " + message);

        /// <summary>
        /// The exception is dropped, so assertions compare only the message.
        /// </summary>
        void ICheckForUpdatesLogger.Error(Exception ex, string message) => _seen.Enqueue("Error " + message);

        void ICheckForUpdatesLogger.Warn(string message) => _seen.Enqueue("Warn " + message);

        /// <summary>
        /// The folder a 2.0.0 release is expected in, e.g. &lt;UpdatesPath&gt;/Prod_2.0.0.
        /// </summary>
        private string Download => _paths.DownloadInstallerPath(EnvironmentName, "2.0.0");

        /// <summary>
        /// Drops log lines, keeping only status callbacks and events.
        /// </summary>
        private string[] StatusesAndEvents => _seen.Where(s => s.StartsWith("Status") || s.StartsWith("Event")).ToArray();

        private void Release(string version)
        {
            // Release("2.0.0") serves "InstrumentAgentInstallerManifest, Version:2.0.0,
            // Channel:stable".
            _server.Files["manifest.txt"] = Encoding.ASCII.GetBytes("InstrumentAgentInstallerManifest, Version:" + version + ", Channel:stable");
        }

        private static void PlaceInstalledAgent()
        {
            File.Copy(typeof(UpdateManager).Assembly.Location, InstalledAgent, true); // product version 1.0.0
        }

        private static void WaitFor(Func<bool> condition)
        {
            var waited = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 50 ms and fails the test after 30 seconds.
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(50);
            }
        }

        private string[] InstallerStarts(int count)
        {
            var log = Path.Combine(Download, "AgentInstaller.log");
            // The installer is named AgentInstaller.exe, so its log is AgentInstaller.log; with
            // count 2 this waits for a second start.
            WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length >= count);
            return File.ReadAllLines(log);
        }

        [Fact]
        public void NewerRelease_CleansOldDownloadsThenDownloadsAndStartsInstallerSilently()
        {
            Release("2.0.0");
            var older = Directory.CreateDirectory(Path.Combine(_paths.UpdatesPath, EnvironmentName + "_1.1.0")).FullName;
            var newest = Directory.CreateDirectory(Path.Combine(_paths.UpdatesPath, EnvironmentName + "_1.2.0")).FullName;
            var otherEnvironment = Directory.CreateDirectory(Path.Combine(_paths.UpdatesPath, "Test_1.0.0")).FullName;
            // Mono on Linux takes a folder's creation time from its last write time.
            Directory.SetLastWriteTime(older, DateTime.Now.AddDays(-2));
            // The test expects the older Prod folder to be deleted, the newest Prod folder to be
            // kept and the Test folder to be left alone.
            Directory.SetLastWriteTime(newest, DateTime.Now.AddDays(-1));

            _manager.CheckForWixUpdates(_args);

            Assert.Equal(new[] { "Installer started with arguments: [-silent]" }, InstallerStarts(1));
            Assert.Contains("Info New agent 2.0.0 is available, downloading ...", _seen);
            // An automatic check reports Status Starting before the events; a completed upgrade
            // reports no further status.
            Assert.Equal(new[] { "Status Starting", "Event Starting ", "Event UpgradeComplete " }, StatusesAndEvents);
            Assert.False(Directory.Exists(older));
            Assert.True(Directory.Exists(newest));
            Assert.True(Directory.Exists(otherEnvironment));
            // This stays true after completion, so a second check only warns.
            Assert.True(_manager.IsApplyingUpdate);
            _manager.CheckForWixUpdates(_args);
            Assert.Equal("Warn Already applying update", _seen.Last());
        }

        [Fact]
        public void InstallerAlreadyDownloaded_StartsItDirectlyWithoutArgumentsFromSquirrel()
        {
            Release("2.0.0");
            Directory.CreateDirectory(Download);
            var installer = Path.Combine(Download, "AgentInstaller.exe");
            // A damaged file already sits at the download path, and the server copy is removed, so
            // the test expects no download.
            File.WriteAllText(installer, "damaged");
            _server.Files.TryRemove("AgentInstaller.exe", out _);
            _args.IsStartedFromSquirrel = true;

            // From Squirrel there is no Starting status; starting the damaged file is expected to
            // give UpgradeComplete followed by a cancellation with the check error.
            _manager.CheckForWixUpdates(_args);
            File.Copy(InstallerBuild, installer, true);
            _manager.CheckForWixUpdates(_args);

            // The damaged file writes no log, so the single line comes from the repaired
            // installer, started without arguments.
            Assert.Equal(new[] { "Installer started with arguments: []" }, InstallerStarts(1));
            var seen = StatusesAndEvents;
            Assert.Equal(new[] { "Event UpgradeComplete ", "Status UpdateCancelled", "Event UpdateCancelled Error checking for new agent version" }, seen.Take(3));
            // Exactly one more entry follows the first three.
            Assert.StartsWith("Event UpgradeComplete", Assert.Single(seen.Skip(3)));
        }

        [Fact]
        public void UpToDate_CancelsWithoutDownload()
        {
            PlaceInstalledAgent();
            // The release equals the installed 1.0.0, so no upgrade is needed.
            Release("1.0.0");

            _manager.CheckForWixUpdates(_args);
            // A manual check reports up-to-date as Info instead of Diagnostic.
            _args.IsManuallyTriggered = true;
            _manager.CheckForWixUpdates(_args);

            Assert.Equal(new[]
            {
                "Diagnostic Agent is up-to-date", "Status UpdateCancelled", "Event UpdateCancelled ",
                "Info Agent is up-to-date", "Status UpdateCancelled", "Event UpdateCancelled "
            }, _seen);
            // Neither check creates the updates folder.
            Assert.False(Directory.Exists(_paths.UpdatesPath));
        }

        [Fact]
        public void IsUpgradeRequired_OnlyWhenReleaseIsAboveInstalledAgent()
        {
            Release("1.0.0");
            // With no installed agent, even 1.0.0 requires an upgrade.
            Assert.True(_manager.IsUpgradeRequired());

            PlaceInstalledAgent();
            Assert.False(_manager.IsUpgradeRequired());
        }

        [Fact]
        public void GetCloudVersion_ReadsManifestVersionAndRejectsOtherText()
        {
            Release("2.0.0");
            Assert.Equal(new Version(2, 0, 0), _manager.GetCloudVersion());

            // The manifest phrase is wrapped in HTML, which is rejected; Assert.Throws requires
            // exactly Exception, not a subclass.
            _server.Files["manifest.txt"] = Encoding.ASCII.GetBytes("<html>InstrumentAgentInstallerManifest, Version:2.0.0,</html>");
            Assert.Throws<Exception>(() => _manager.GetCloudVersion());
        }

        [Fact]
        public void KickOffInstaller_StartsInstallerAgainOnlyWhileApplyingUpdate()
        {
            // Nothing is being applied here, so no start is expected; the count of 2 below relies
            // on this.
            _manager.KickOffInstaller();
            Release("2.0.0");
            _manager.CheckForWixUpdates(_args);
            InstallerStarts(1);

            _manager.KickOffInstaller();

            Assert.Equal(2, InstallerStarts(2).Length);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Releases: 2.0.0")]
        [InlineData("InstrumentAgentInstallerManifest, Version:0.9.0,")]
        public void CheckFails_WhenManifestIsUnreachableUnparseableOrBelowOne(string manifest)
        {
            // A null manifest is never served, so the request gets a 404.
            if (manifest != null)
            {
                _server.Files["manifest.txt"] = Encoding.ASCII.GetBytes(manifest);
            }

            _manager.CheckForWixUpdates(_args);

            // No status or event is raised; only the error log appears.
            Assert.Equal(new[] { "Error Error checking for new agent version" }, _seen);
            Assert.Equal("Error checking for new agent version", _manager.AgentUpgradeError);
            Assert.False(_manager.IsCheckingForUpdates);
        }

        [Theory]
        [InlineData("<!DOCTYPE html><html>Sign in</html>")]
        [InlineData(null)]
        public void DownloadFails_CancelsAndLetsALaterCheckRun(string installer)
        {
            Release("2.0.0");
            // Null removes the installer so it gets a 404; the HTML case serves a sign-in page in
            // its place.
            if (installer == null)
            {
                _server.Files.TryRemove("AgentInstaller.exe", out _);
            }
            else
            {
                _server.Files["AgentInstaller.exe"] = Encoding.ASCII.GetBytes(installer);
            }

            _manager.CheckForWixUpdates(_args);
            // The download finishes asynchronously, so the test waits for it to end.
            WaitFor(() => !_manager.IsApplyingUpdate);

            var seen = StatusesAndEvents;
            Assert.Equal(new[] { "Status Starting", "Event Starting ", "Status UpdateCancelled" }, seen.Take(3));
            // Details of the failure follow the fixed text.
            Assert.StartsWith("Event UpdateCancelled Error downloading new product version : ", seen[3]);
            // Nothing is being applied after the failure, so this must not start anything.
            _manager.KickOffInstaller();
            _server.Files["AgentInstaller.exe"] = File.ReadAllBytes(InstallerBuild);
            _manager.CheckForWixUpdates(_args);
            // A single line shows that the failed attempt started nothing and the retry ran.
            Assert.Equal(new[] { "Installer started with arguments: [-silent]" }, InstallerStarts(1));
        }

        public void Dispose()
        {
            _server.Dispose();
            File.Delete(InstalledAgent);
            if (Directory.Exists(_paths.UpdatesPath))
            {
                // The delete is recursive, which also removes any downloaded installers and their
                // logs.
                Directory.Delete(_paths.UpdatesPath, true);
            }
        }
    }
}
