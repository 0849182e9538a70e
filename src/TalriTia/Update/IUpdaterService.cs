/*
 * Update contract: looks up the latest version, and downloads and checks an update with optional
 * progress text.
 */
namespace TalriTia.Update;

public interface IUpdaterService
{
	Task<string> DownloadAndCheckUpdate(UpdateInfo updateInfo, Action<string>? reportProgress = null);
	Task<VersionCloud> GetLatestVersion(UpdateInfo updateInfo);
}
