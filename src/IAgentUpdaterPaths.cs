/*
 * Supplies the manifest and installer URLs, plus the local folders where agent installers are
 * downloaded.
 */
namespace Brimerel.Agent.CheckForUpdates.Logic
{
    public interface IAgentUpdaterPaths
    {
        string AgentInstallerUrl { get;  }

        string ReleasesManifestUrl { get; }

        string UpdatesPath { get; }
        string DownloadInstallerPath(string env, string ver);
    }
}
