/*
 * Compares the agent version published in a remote release manifest with the product version of
 * the locally installed service, and fetches and starts the installer when the cloud version is
 * newer. CheckForWixUpdates drives the flow. It reads both versions and cleans old download
 * folders. Then it either launches an installer already on disk or starts an asynchronous
 * download, whose completion handler writes the file and launches it. One WebClient serves both
 * the manifest read and the download. Status goes to the caller's UpdaterArgs.UpdateStatus
 * callback and to OnUpgradeStatusChanged, which also carries AgentUpgradeError.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Brimerel.Agent.CheckForUpdates.Logic
{
    public class UpdateManager : IUpdateManager
    {
        public const string UpdaterEventSource = "Updater";
        /// <summary>
        /// Created lazily by whichever of CheckForWixUpdates or GetCloudVersion runs first, then
        /// reused for the manifest read and the installer download.
        /// </summary>
        private WebClient _webClient;
        private readonly ICheckForUpdatesLogger _logger;
        private readonly IAgentUpdaterPaths _paths;
        /// <summary>
        /// Error text handed to OnUpgradeStatusChanged listeners; the download completion handler
        /// resets it to null when it finishes, whether or not it succeeded.
        /// </summary>
        public string AgentUpgradeError;
        private bool isInstallingNewVersion;
        /// <summary>
        /// Three-part cloud version string, e.g. "2.3.14", combined with the environment to form
        /// the download folder.
        /// </summary>
        private string _cloudVersionAvailable;
        private string _installerFile;
        /// <summary>
        /// Kept from the latest check because the asynchronous download handler needs its
        /// Environment and UpdateStatus callback.
        /// </summary>
        private UpdaterArgs _updaterArgs;

        public bool IsCheckingForUpdates { get; private set; }
        /// <summary>
        /// Stays true from the moment a newer version is found until a failure resets it; after a
        /// successful launch it is not cleared here, so later checks return early.
        /// </summary>
        public bool IsApplyingUpdate { get; private set; }

        public event Action<UpgradeStatusEventArgs, string> OnUpgradeStatusChanged;

        public UpdateManager(ICheckForUpdatesLogger logger, IAgentUpdaterPaths paths)
        {
            _logger = logger;
            _paths = paths;
        }

        public void CheckForWixUpdates(UpdaterArgs updaterArgs)
        {
            // IsCheckingForUpdates clears in finally as soon as the synchronous part ends, while
            // IsApplyingUpdate keeps blocking for the rest of an update, including the
            // asynchronous download.
            if (IsCheckingForUpdates)
            {
                _logger.Warn("Already checking for updates");
                return;
            }

            if (IsApplyingUpdate)
            {
                _logger.Warn("Already applying update");
                return;
            }

            try
            {
                IsCheckingForUpdates = true;
                _updaterArgs = updaterArgs;

                if (_webClient == null)
                {
                    _webClient = new WebClient();
                }

                // Removing before adding keeps one subscription on the reused WebClient, so a
                // second check does not run the completion handler twice.
                _webClient.DownloadDataCompleted -= NewVersionInstallerDownloadDataCompleted;
                _webClient.DownloadDataCompleted += NewVersionInstallerDownloadDataCompleted;

                // When the service executable is absent the local version is 0.0.0, so any cloud
                // version that passes validation counts as newer.
                var localAgentVersion = GetLocalAgentVersion();
                var cloudVersion = GetCloudVersion();
                ValidateVersions(cloudVersion);

                // Example: cloud 2.4.0 against local 2.3.9 gives a positive result and starts an
                // update; equal versions or a lower cloud version report UpdateCancelled instead.
                var versionCompare = cloudVersion.CompareTo(localAgentVersion);

                if (versionCompare > 0)
                {
                    _logger.Info("New agent " + cloudVersion.ToString(3) + " is available, downloading ...", true);
                    _cloudVersionAvailable = cloudVersion.ToString(3);
                    // Set before cleanup and download so that any failure from here on is reported
                    // as a cancelled update by the catch block.
                    IsApplyingUpdate = true;

                    CleanupOldInstallerFiles();
                    // This either launches an installer already on disk or begins an asynchronous
                    // download; in the second case this method returns before the installer
                    // exists.
                    CheckIfInstallerFileAlreadyExists();
                }
                else
                {
                    if (updaterArgs.IsManuallyTriggered)
                    {
                        _logger.Info("Agent is up-to-date");
                    }
                    else
                    {
                        _logger.Diagnostic("Agent is up-to-date");
                    }
                    if (versionCompare < 0) _logger.Info("Installed version is higher than cloud version");

                    // Being up to date is reported as UpdateCancelled, with no error text.
                    _updaterArgs.UpdateStatus(UpdateToWixStatus.UpdateCancelled);
                    OnUpgradeStatusChanged?.Invoke(new UpgradeStatusEventArgs(UpdateToWixStatus.UpdateCancelled), null);
                }
            }
            catch (Exception ex)
            {
                AgentUpgradeError = "Error checking for new agent version";
                _logger.Error(ex, AgentUpgradeError);
                // Failures before a newer version was found, such as a manifest download or parse
                // error, are only logged; no status reaches the caller.
                if (IsApplyingUpdate)
                {
                    _updaterArgs.UpdateStatus(UpdateToWixStatus.UpdateCancelled);
                    OnUpgradeStatusChanged?.Invoke(new UpgradeStatusEventArgs(UpdateToWixStatus.UpdateCancelled), AgentUpgradeError);
                    IsApplyingUpdate = false;
                    isInstallingNewVersion = false;
                }
            }
            finally
            {
                IsCheckingForUpdates = false;
            }
        }

        public bool IsUpgradeRequired()
        {
            var localAgentVersion = GetLocalAgentVersion();
            var cloudVersion = GetCloudVersion();
            // Same comparison as CheckForWixUpdates but without validation or side effects;
            // network and parse exceptions propagate to the caller.
            if (cloudVersion.CompareTo(localAgentVersion) > 0)
            {
                // Upgrade is required
                return true;
            }

            // Upgrade is not required
            return false;
        }

        [ExcludeFromCodeCoverage]
        private void ValidateVersions(Version cloudVersion)
        {
            // Example: a manifest version of 0.9.9 is rejected here, and CheckForWixUpdates logs
            // it as a check error.
            if (cloudVersion < new Version("1.0.0"))
            {
                throw new Exception(string.Format("cloudVersion '{0}' is invalid", cloudVersion));
            }
        }

        private Version GetLocalAgentVersion()
        {
            var installedAgentService = @"C:\Program Files\Brimerel\InstConnectAgent\InstrumentAgentService\Brimerel.Agent.Service.exe";

            if (!File.Exists(installedAgentService))
            {
                return new Version("0.0.0");
            }

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(installedAgentService);
            // Only the major, minor and build parts are used, matching the three parts parsed from
            // the manifest, so any fourth part in the product version is ignored.
            return new Version(fileVersionInfo.ProductMajorPart, fileVersionInfo.ProductMinorPart, fileVersionInfo.ProductBuildPart);
        }

        public Version GetCloudVersion()
        {
            var releasesManifestUrl = _paths.ReleasesManifestUrl;

            if (_webClient == null)
            {
                _webClient = new WebClient();
            }

            // Network errors from this synchronous download are not caught here.
            var releasesManifest = _webClient.DownloadString(releasesManifestUrl);

            // Without a multiline option ^ anchors to the start of the whole manifest, so the
            // version line must come first; e.g. "InstrumentAgentInstallerManifest,
            // Version:2.3.14," yields 2.3.14.
            var cloudVersionMatch = Regex.Match(releasesManifest, @"^InstrumentAgentInstallerManifest, Version:(\d+\.\d+\.\d+),");

            if (!cloudVersionMatch.Success)
            {
                throw new Exception("Unable to parse cloud version from Agent Installer manifest");
            }

            return new Version(cloudVersionMatch.Groups[1].Value);
        }

        [ExcludeFromCodeCoverage]
        private void DownloadNewInstallerFile()
        {
            var uri = new Uri(_paths.AgentInstallerUrl);
            // Returns immediately; NewVersionInstallerDownloadDataCompleted receives the result
            // when the download ends, including when it fails.
            _webClient.DownloadDataAsync(uri);
        }

        [ExcludeFromCodeCoverage]
        private void CheckIfInstallerFileAlreadyExists()
        {
            var wixInstallerFileNameFull = GetInstallerFile();

            if (!File.Exists(wixInstallerFileNameFull))
            {
                DownloadNewInstallerFile();
                return;
            }

            // Reusing an earlier download skips the Starting status that the download handler
            // reports.
            StartInstallDirectly(wixInstallerFileNameFull);
        }

        [ExcludeFromCodeCoverage]
        private string GetInstallerFile()
        {
            return Path.Combine(_paths.DownloadInstallerPath(_updaterArgs.Environment, _cloudVersionAvailable), Path.GetFileName(_paths.AgentInstallerUrl));
        }

        [ExcludeFromCodeCoverage]
        private void NewVersionInstallerDownloadDataCompleted(object sender, DownloadDataCompletedEventArgs downloadArgs)
        {
            // Starting is reported before the bytes are checked, so listeners see it even when the
            // download itself failed.
            _updaterArgs.UpdateStatus(UpdateToWixStatus.Starting);
            OnUpgradeStatusChanged?.Invoke(new UpgradeStatusEventArgs(UpdateToWixStatus.Starting), AgentUpgradeError);

            bool success = false;
            try
            {
                var agentDownloadDir = _paths.DownloadInstallerPath(_updaterArgs.Environment, _cloudVersionAvailable);
                // The folder is created before validation, so it remains even when the download is
                // rejected.
                Directory.CreateDirectory(agentDownloadDir);

                // Reading Result throws when the download failed or was cancelled, sending control
                // to the catch below just as a rejected HTML page does.
                ValidateDownloadBytes(downloadArgs.Result);

                var wixInstallerFileNameFull = Path.Combine(agentDownloadDir, Path.GetFileName(_paths.AgentInstallerUrl));
                // An existing file is not overwritten; e.g. Setup.exe becomes Setup_3f9a2.exe,
                // using the first five characters of a new GUID and always an .exe extension.
                if (File.Exists(wixInstallerFileNameFull))
                {
                    wixInstallerFileNameFull = Path.Combine(agentDownloadDir, Path.GetFileNameWithoutExtension(_paths.AgentInstallerUrl)) + "_" + Guid.NewGuid().ToString().Substring(0, 5) + ".exe";
                }

                _logger.Diagnostic("Downloaded, writing installer to " + wixInstallerFileNameFull);
                File.WriteAllBytes(wixInstallerFileNameFull, downloadArgs.Result);
                StartInstallDirectly(wixInstallerFileNameFull);
                // Reached only when the installer process started without an exception.
                success = true;
            }
            catch (Exception ex)
            {
                AgentUpgradeError = "Error downloading new product version : " + ex.Message;
                _logger.Error(ex, "Error downloading new product version");
            }
            finally
            {
                // On failure both update flags are cleared so a new check can run.
                if (!success)
                {
                    _updaterArgs.UpdateStatus(UpdateToWixStatus.UpdateCancelled);
                    OnUpgradeStatusChanged?.Invoke(new UpgradeStatusEventArgs(UpdateToWixStatus.UpdateCancelled), AgentUpgradeError);
                    IsApplyingUpdate = false;
                    isInstallingNewVersion = false;
                }
                AgentUpgradeError = null;
            }
        }

        [ExcludeFromCodeCoverage]
        private void ValidateDownloadBytes(byte[] source)
        {
            const int sizeToCheck = 9; //number of bytes to check for html doc header
            const string htmlDoc = "<!doctype";
            byte[] firstBytes = source.Take(sizeToCheck).ToArray();

            // Decoded with the system default encoding and compared case-insensitively, so
            // "<!DOCTYPE" is caught; fewer than nine bytes give a shorter string that cannot
            // match.
            string actual = System.Text.Encoding.Default.GetString(firstBytes);

            if (string.Equals(actual, htmlDoc, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Download installer file is an html document rather than an installer exe file");
            }
        }

        [ExcludeFromCodeCoverage]
        private void StartInstallDirectly(string installerFileNameFull)
        {
            // Both fields must be set before KickOffInstaller, which does nothing unless
            // isInstallingNewVersion and IsApplyingUpdate are true.
            isInstallingNewVersion = true;
            _installerFile = installerFileNameFull;
            Thread.Sleep(300);
            // A missing file throws to the caller that reached this method, and both callers then
            // report UpdateCancelled.
            if (!File.Exists(installerFileNameFull)) throw new Exception("installer file does not exist at " + installerFileNameFull);

            // UpgradeComplete goes only to the event, not to UpdateStatus, and is raised before
            // the installer process starts.
            OnUpgradeStatusChanged?.Invoke(new UpgradeStatusEventArgs(UpdateToWixStatus.UpgradeComplete), AgentUpgradeError);
            _logger.Info("Starting installer as part of Upgrade");
            KickOffInstaller();
        }

        [ExcludeFromCodeCoverage]
        public void KickOffInstaller()
        {
            // Public, so callers can invoke it directly; it only runs while an update is in
            // progress and an installer path has been chosen.
            if (IsApplyingUpdate && isInstallingNewVersion)
            {
                var wixProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = _installerFile,
                        //if app is started from Squirrel -silent must not be passed
                        Arguments = _updaterArgs.IsStartedFromSquirrel ? "" : "-silent"
                    }
                };
                // The process is started without waiting for it to exit.
                wixProcess.Start();
            }
        }

        [ExcludeFromCodeCoverage]
        private void CleanupOldInstallerFiles()
        {
            try
            {
                var di = new DirectoryInfo(_paths.UpdatesPath);

                if (!di.Exists)
                {
                    return;
                }

                // Example: three folders starting with the environment name, created at t1 < t2 <
                // t3, sort as t3, t2, t1; the newest is skipped, and after the reverse t1 is
                // deleted before t2.
                var oldDownloads = di.GetDirectories().Where(m => m.Name.StartsWith(_updaterArgs.Environment)).OrderByDescending(d => d.CreationTime).Skip(1).ToList();
                _logger.Diagnostic(string.Format("Cleaning up {0} old downloaded installers", oldDownloads.Count));
                oldDownloads.Reverse();
                foreach (var oldDownload in oldDownloads)
                {
                    oldDownload.Delete(true);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so cleanup does not stop the update.
                _logger.Error(ex, "Error cleaning up old downloaded installers in directory " + _paths.UpdatesPath + ". This is only a warning, setup will continue ...");
            }
        }
    }
}
