using Semver;
using TalriTia.FileAndFolders;
using TalriTia.RestApiGeneric;
using PocketTime.ViewModel;

namespace TalriTia.Update;

/// <summary>
/// Asks the update server (<see cref="ViewModelApp.UpdaterUrl"/>, the sync server) for a newer version of the app and downloads it.
/// Endpoints, relative to UpdaterUrl; UpdateInfo goes in the headers CurrentVersion, Param0 and AutoUpdateSelector:
/// <list type="bullet">
/// <item><c>GET update/latest/{proId}</c> → the newest <see cref="VersionCloud"/> as JSON (empty body or <c>null</c>: none)</item>
/// <item><c>GET update/download/{proId}</c> → <see cref="UpdateDownload"/> as JSON: zip file name, its MD5 (hex) and the zip (base64)</item>
/// </list>
/// </summary>
public class UpdaterService : IUpdaterService
{
    public async Task<VersionCloud?> GetLatestVersion(UpdateInfo updateInfo)
    {
        var versionCloud = await RestApiClient.GetAsync<VersionCloud>(ViewModelApp.UpdaterUrl, $"update/latest/{updateInfo.ProId}",
            headers: CreateHeaders(updateInfo));
        if (versionCloud == null ||
            !SemVersion.TryParse(versionCloud.Ver_Name, SemVersionStyles.Any, out var latest) ||
            !SemVersion.TryParse(updateInfo.CurrentVersion, SemVersionStyles.Any, out var current) ||
            latest.ComparePrecedenceTo(current) <= 0)
        {
            return null;
        }

        return versionCloud;
    }

    public async Task<string> DownloadAndCheckUpdate(UpdateInfo updateInfo, Action<string>? reportProgress = null)
    {
        reportProgress?.Invoke("download update");
        var download = await RestApiClient.GetAsync<UpdateDownload>(ViewModelApp.UpdaterUrl, $"update/download/{updateInfo.ProId}",
            headers: CreateHeaders(updateInfo));
        if (download == null || download.Data.Length == 0)
        {
            throw new InvalidDataException("update server sent no file");
        }

        var pathFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(download.FileName));
        await File.WriteAllBytesAsync(pathFile, download.Data);
        reportProgress?.Invoke("downloaded " + pathFile);

        if (!FileChecksum.CheckMd5(pathFile, download.Md5))
        {
            File.Delete(pathFile);
            throw new InvalidDataException("MD5 of the downloaded update does not match: " + download.FileName);
        }

        reportProgress?.Invoke("MD5 ok");
        return pathFile;
    }

    private static Dictionary<string, string> CreateHeaders(UpdateInfo updateInfo) => new()
    {
        { "CurrentVersion", updateInfo.CurrentVersion },
        { "Param0", updateInfo.Param0 },
        { "AutoUpdateSelector", updateInfo.AutoUpdateSelector.ToString() }
    };
}

/// <summary>The zip of a new version as the update server sends it.</summary>
public class UpdateDownload
{
    public string FileName { get; set; } = "";
    public string Md5 { get; set; } = "";
    public byte[] Data { get; set; } = [];
}
