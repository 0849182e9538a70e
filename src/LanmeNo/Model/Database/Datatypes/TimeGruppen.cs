/*
 * Row type for the PT2_Gruppen table: one group with its name and type and the settings that
 * govern time entry for its members, such as booking lock, date editing, team capture, breaks,
 * rounding, photos and preview features. Most switches are int fields; the initializers give a new
 * group its defaults.
 */
namespace LanmeNo.Model.Database.Datatypes;

public class TimeGruppen
{
    public virtual int BER_ID { get; set; }

    public const string TableName = "PT2_Gruppen";

    public string BER_Bezeichnung { get; set; }

    public string BER_Art { get; set; }

    /// <summary>
    /// A new group gets a booking lock of 1 January 2000 at midnight unless a value is assigned.
    /// </summary>
    public DateTime BER_Buchungssperre { get; set; } = new DateTime(2000, 1, 1, 0, 0, 0);

    public int BER_DatumMutieren { get; set; }

    /// <summary>
    /// Billing and cost-centre rights use the GroupPermission enum rather than an int flag.
    /// </summary>
    public GroupPermission BER_Fakt { get; set; }

    /// <summary>
    /// Man sollte im zukünftige Aufschreiben dürfen
    /// </summary>
    public int BER_InZukunftErlauben { get; set; }

    public GroupPermission BER_KS { get; set; }


    /// <summary>
    /// A new group starts with the two-character string "00" here.
    /// </summary>
    public string BER_NurScanner { get; set; } = "00";

    public int BER_StartStopStunden { get; set; }

    /// <summary>
    /// The hour quick selection defaults to the range 6 to 20 for a new group.
    /// </summary>
    public int BER_StundenSchnellauswahlMin { get; set; } = 6;
    public int BER_StundenSchnellauswahlMax { get; set; } = 20;

    public int BER_PhasenIgnorieren { get; set; }

    public int BER_Planung { get; set; }

    public int BER_Praesenzzeit { get; set; }

    public int BER_Runden { get; set; }

    public int BER_Status4Mutieren { get; set; }

    public int BER_StundenAbweichung { get; set; }

    public int BER_TageVeraenderbar { get; set; }

    public int BER_TeamAuchMaterial { get; set; }

    public int BER_Teamerfassung { get; set; }

    public int BER_TeamLight { get; set; }

    public int BER_TeamPraesenzzeit { get; set; }

    public int BER_TerminalMitKennwort { get; set; }

    public string BER_Typ { get; set; }

    /// <summary>
    /// Wie soll ziel/istzeit funktionieren (Fix, Variabel)
    /// </summary>
    public int BER_ZER_startstop { get; set; }

    /// <summary>
    /// Wird die kostenstelle nur als Anzeige genutzt
    /// </summary>
    public int BER_ZERnurAnsicht { get; set; }

    /// <summary>
    /// Wie soll Pausenzeit funktionieren
    /// </summary>
    public int BER_ZPZ_automatik { get; set; }

    public int BER_ZPZ_Pause { get; set; }

    public int BER_ZER_Pause { get; set; }

    /// <summary>
    /// Wie soll kommen/gehen funktionieren (Fix, Variabel)
    /// </summary>
    public int BER_ZPZ_startstop { get; set; }

    public string MutUser { get; set; }

    public int BER_PreviewFeatures { get; set; }

    /// <summary>
    /// Entry, photos, description editing and extra-text editing default to 1, while the other int
    /// settings default to 0.
    /// </summary>
    public int BER_ErfassungAktivieren { get; set; } = 1;

    public int BER_FotosAktivieren { get; set; } = 1;

    public int BER_FotosResize { get; set; }

    public int BER_BezeichnungMut { get; set; } = 1;

    public int BER_ZusatztextMut { get; set; } = 1;
}
