using TalriTia.Database;
using PocketTime.Model.Database;
using PocketTime.Model.Database.DatatypesApp;
using SQLite;
using System;

namespace PocketTime.Model.Database.Interfaces;
/// <summary>
/// Interface zum Speichern von Entitäten in der SQLite-Datenbank tabelle zsync
/// </summary>
public interface IEditableType : IAppTypeBase
{
    /// <summary>
    /// Auftrag PT2_GUID
    /// Werkauftrag PT3_GUID
    /// Projekt PP0_GUID
    /// Kostenart K_GUID
    /// </summary>
    Guid Guid { get; set; }

    string MutUser { get; set; }
    string ErfUser { get; set; }

    /// <summary>
    /// MutDat and ErfDat are nullable, so a record may lack either timestamp.
    /// </summary>
    DateTime? MutDat { get; set; }
    DateTime? ErfDat { get; set; }

    SyncStatus SyncStatus { get; set; }
    SmartSyncStatus SmartSyncStatus { get; set; }

    bool Deleted { get; set; }

    /// <summary>
    /// Login von der Erfassung
    /// </summary>
    int LpeId { get; set; }


    /// <summary>
    /// Nullable, unlike Guid above, so null is a valid state here.
    /// </summary>
    Guid? PT2_Team { get; set; }
}
