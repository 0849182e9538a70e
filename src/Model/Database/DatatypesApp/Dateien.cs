/*
 * Maps a PT2_Dateien row on top of the PT2Dateien base type, keyed by a Guid that DbKey exposes as
 * text. The file path is built from Constants.PicturePath and DAT_FileName. StringToShow and
 * StatusSymbol derive display text from the description, the file name and the two sync status
 * values. Members marked [Ignore] are not stored by SQLite-net.
 */
using LanmeNo.Model.Database;
using LanmeNo.Model.Database.Datatypes;

using CommunityToolkit.Mvvm.ComponentModel;

using PocketTime.Model.Database.Interfaces;
using PocketTime.UserInterface;

using SQLite;


namespace PocketTime.Model.Database.DatatypesApp;

[TableAttribute("PT2_Dateien")]
public class Dateien : PT2Dateien, IEditableType, IAppTypeBase
    {
        string IAppTypeBase.TableName => TableName;

        [PrimaryKeyAttribute]
        public override Guid Guid { get; set; }

        public override Guid ZER_Guid { get; set; }

        /// <summary>
        /// Computed on every read and has no setter. Path.Combine returns DAT_FileName alone when
        /// that name is already a rooted path.
        /// </summary>
        public override string DAT_Pfad {
            get {
                return Path.Combine(Constants.PicturePath, DAT_FileName);
            }
        }

        /// <summary>
        /// Whitespace-only descriptions count as empty, so a description of "  " falls back to the
        /// file name.
        /// </summary>
        public string StringToShow {
            get {
                if (!string.IsNullOrWhiteSpace(DAT_Beschreibung))
                    return DAT_Beschreibung;
                else
                    return DAT_FileName;
            }
        }

        [Ignore]
        public string MutUser { get; set; } = "";
        [Ignore]
        public string ErfUser { get; set; } = "";


        [Ignore]
        public override int ZER_ID {
            get; set;
        }

    /// <summary>
    /// MutDat is kept out of storage, while ErfDat below is a mapped column.
    /// </summary>
    [Ignore]
    public DateTime? MutDat { get; set; }

    public DateTime? ErfDat { get; set; }

    public SyncStatus SyncStatus { get; set; }

    public SmartSyncStatus SmartSyncStatus { get; set; }

    [Ignore]
    public bool Deleted { get; set; }

    public string IdColumnName { get; } = "Guid";

    /// <summary>
    /// App brauch keinen Wert
    /// </summary>
    [Ignore]
    public int LpeId { get; set; }

    [Ignore]
    public Guid? PT2_Team { get; set; }

    /// <summary>
    /// Guid.Parse throws FormatException for text that is not a valid Guid.
    /// </summary>
    [Ignore]
    public string DbKey {
        get {
            return Guid.ToString();
        }
        set {
            Guid = Guid.Parse(value);
        }
    }

    /// <summary>
    /// Empty whenever SmartSyncStatus is None. Otherwise ViewHelper supplies a symbol only for New
    /// or Edit, and every other SyncStatus value gives empty text.
    /// </summary>
    public string StatusSymbol {
        get {
            if (SmartSyncStatus == SmartSyncStatus.None)
                return "";
            else {
                if (SyncStatus == SyncStatus.New || SyncStatus == SyncStatus.Edit)
                    return ViewHelper.GetSymbol(SyncStatus);
                else
                    return "";
            }
        }
    }

}
