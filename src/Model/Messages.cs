/*
 * Message classes sent through the messenger between the cloud sync layer and the views: date and
 * Mandant selection, reload and entity-change notices, login and status updates, reset commands
 * and terminal state. Most of them only carry values. FullDataReloadMessage maps types to reload
 * categories, AppStatusUpdateMessage keeps shared progress state, and SignalRLoginMessage decides
 * whether a server message applies to this app.
 */
using LanmeNo.Model.Database.Datatypes;
using PocketTime.Model.Database.DatatypesApp;

namespace PocketTime.Model;

public class DateSelectedMessage
{
    public DateTime Date { get; }

    public DateSelectedMessage(DateTime dateTime)
    {
        Date = dateTime;
    }
}

public class MandantSelectedMessage
{
}

public class FullDataReloadMessage
{
    public int MandantId { get; }
    public int LpeId { get; }
    public MandantDataType Type { get; }

    public FullDataReloadMessage(MandantDataType type)
    {
        Type = type;
    }

    /// <summary>
    /// Maps a changed entity type to its reload category. TimeGruppen and its subclasses, as well
    /// as TypeUserApp, map to Permissions, and any type not listed yields null, which callers skip.
    /// </summary>
    public static MandantDataType? ParseType(Type type) =>
        type switch
        {
            _ when type == typeof(TypeZErfassungApp) => MandantDataType.Erfassung,
            _ when type == typeof(TypeZPraesenzzeitApp) => MandantDataType.Praesenz,
            _ when typeof(TimeGruppen).IsAssignableFrom(type) || type == typeof(TypeUserApp) => MandantDataType.Permissions,
            _ => null
        };

    /// <summary>
    /// Tells a listener for the given category whether it must reload. An All message always
    /// requires a reload; otherwise only an exact match among the three categories does, and any
    /// other category gets false.
    /// </summary>
    public bool DoINeedToReload(MandantDataType type) =>
        Type switch
        {
            _ when Type == MandantDataType.All => true,
            _ when type == MandantDataType.Praesenz => Type == MandantDataType.Praesenz,
            _ when type == MandantDataType.Erfassung => Type == MandantDataType.Erfassung,
            _ when type == MandantDataType.Permissions => Type == MandantDataType.Permissions,
            _ => false
        };
}

public class EntityChangedMessage<T>
{
    public T Entity { get; }
    public EntityChangeOperation ChangeOperation { get; }

    public EntityChangedMessage(T entity, EntityChangeOperation changeOperation)
    {
        Entity = entity;
        ChangeOperation = changeOperation;
    }
}

public class UserLoginMessage
{
    public UserLoginStatus Status { get; }

    public UserLoginMessage(UserLoginStatus status)
    {
        Status = status;
    }
}

public class DataLoadFinishedMessage
{
    public MandantDataType Type { get; }

    public DataLoadFinishedMessage(MandantDataType type)
    {
        Type = type;
    }
}

public class PermissionsChangedMessage
{
}

public class AppStatusUpdateMessage
{
    /// <summary>
    /// Largest open count seen in the current sync. It is shared by all instances, so the
    /// percentage spans a whole series of messages.
    /// </summary>
    private static int _syncItemsLeftStart;
    public static int SyncProgressPercentage { get; private set; }

    public int NumberOfItemsOpenToGet { get; }

    public AppStatusUpdateMessage(int numberOfItemsOpenToGet)
    {
        NumberOfItemsOpenToGet = numberOfItemsOpenToGet;
        if (NumberOfItemsOpenToGet > _syncItemsLeftStart)
        {
            _syncItemsLeftStart = NumberOfItemsOpenToGet;
        }

        // A zero count ends the sync, so the next sync measures its progress from its own first
        // count.
        if (!SyncInProgress)
        {
            _syncItemsLeftStart = 0;
        }


        // For example, messages with 10, 4 and then 0 open items give a start of 10 and 0%, then
        // (10-4)/10 = 60%, and then a reset to 0 and 100%.
        SyncProgressPercentage = _syncItemsLeftStart == 0
            ? 100
            : Convert.ToInt32((_syncItemsLeftStart - NumberOfItemsOpenToGet) / (double)_syncItemsLeftStart *
                              100);
    }

    /// <summary>
    /// A positive count means syncing, zero means all data is synced, and a negative count maps to
    /// Unknown.
    /// </summary>
    public AppStatus AppStats => NumberOfItemsOpenToGet switch
    {
        > 0 => AppStatus.OnlineSyncingInProgress,
        0 => AppStatus.OnlineAllDataSynced,
        _ => AppStatus.Unknown,
    };

    public string AppStatusString => AppStats switch
    {
        AppStatus.OnlineAllDataSynced => Resources.LangRes.AppStatusAllDataSynced,
        AppStatus.OnlineSyncingInProgress => Resources.LangRes.AppStatusSyncInProgress + $" ({NumberOfItemsOpenToGet})",
        _ => "unknown"
    };

    public bool SyncInProgress => NumberOfItemsOpenToGet != 0;
}

public class ErfassungListViewReloadedMessage
{
}

public class AppBecomesActiveMessage
{
    public TimeSpan TimeSinceLastAcitvation { get; }

    public AppBecomesActiveMessage(TimeSpan timeSinceLastAcitvation)
    {
        TimeSinceLastAcitvation = timeSinceLastAcitvation;
    }
}

public class SignalRLoginMessage
{
    private readonly TalriTia.SignalR.LoginResult.ResponseMessage _message;
    /// <summary>
    /// If the server message is null, these fall back to the local clock, an empty text and
    /// ShowOnEachLogin.
    /// </summary>
    public DateTime ServerTime => _message?.ServerTime ?? DateTime.Now;
    public string ServerMessageHtml => _message?.Message ?? "";

    public TalriTia.SignalR.SignalRMessageOption MessageOption =>
        _message?.Option ?? TalriTia.SignalR.SignalRMessageOption.ShowOnEachLogin;

    /// <summary>
    /// The message applies when the platform matches and the running version is at or below the
    /// server's AppVersion. An empty AppVersion counts as 999.999.999, so it applies to every
    /// version up to that. For example, a server version of 2.1.0 with app version 2.0.5 compares
    /// as -1 and shows, while app version 2.2.0 compares as 1 and does not.
    /// </summary>
    public bool NeedToShowHtmlForCurrentAppVersionAndPlatform()
    {
        Semver.SemVersion serverMessageVersion =
            Semver.SemVersion.Parse(
                string.IsNullOrEmpty(_message?.AppVersion) ? "999.999.999" : _message?.AppVersion,
                Semver.SemVersionStyles.Any);
        Semver.SemVersion currentVersion =
            Semver.SemVersion.Parse(TalriTia.FileAndFolders.AssemblyInformation.CleanVersion(AppInfo.Current
                .VersionString), Semver.SemVersionStyles.Any);

        bool allowedAppVersion = currentVersion.ComparePrecedenceTo(serverMessageVersion) is -1 or 0;

        return DoesPlatformMatch() && allowedAppVersion;
    }

    /// <summary>
    /// Lowercases the server Platform text and checks for a substring chosen by the device
    /// platform; any platform other than Android, iOS and WinUI never matches.
    /// </summary>
    private bool DoesPlatformMatch()
    {
        string serverPlatformLower = (_message?.Platform ?? "").ToLower();
        if (DeviceInfo.Current.Platform == DevicePlatform.Android)
        {
            return serverPlatformLower.Contains("and");
        }else if (DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            return serverPlatformLower.Contains("ios");
        }else if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
        {
            return serverPlatformLower.Contains("win");
        }

        
            return false;
    }

    /// <summary>
    /// True only when the server value equals 1.
    /// </summary>
    public bool Debug => _message?.Debug == 1;

    public SignalRLoginMessage(TalriTia.SignalR.LoginResult.ResponseMessage message)
    {
        _message = message;
    }
}

public class ResetMandantCommandReceived
{

    public DateTime CommandTime { get; }
    public ResetMandantCommandReceived(DateTime commandTime)
    {
        CommandTime = commandTime;
    }

}

public class ResetMandantDoneMessage
{
    
}
public class TeamLightUserSelectedMessage
{
    public TypeUserApp User { get; }

    public TeamLightUserSelectedMessage(TypeUserApp user)
    {
        this.User = user;
    }
}

public class TeamErfassungChangedMessage
{
}

public class TerminalActiveMessage
{
    public bool Active { get; }

    public TerminalActiveMessage(bool active)
    {
        Active = active;
    }
}

public class TerminalSettingsChanged
{

}
