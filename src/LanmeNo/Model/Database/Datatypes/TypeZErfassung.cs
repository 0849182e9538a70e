/*
 * Row type for a time entry keyed by Guid: it records who booked hours or kilometres on which date
 * and time span, against which cost type, order, project, material or address, plus creation and
 * change audit fields and an optional team Guid.
 */
using PocketTime.Model;

namespace LanmeNo.Model.Database.Datatypes;

public class TypeZErfassung
{
    public virtual Guid Guid { get; set; }

    public int ZER_LPE { get; set; }

    public int ZER_PRO { get; set; }

    public string ZER_ZKA { get; set; }

    /// <summary>
    /// Kostenstelle (M)
    /// </summary>
    public string ZER_ZKS { get; set; }

    public DateTime ZER_Datum { get; set; }

    /// <summary>
    /// Start and end are nullable, so an entry can hold hours in ZER_Std100 without a time span.
    /// </summary>
    public DateTime? ZER_Von { get; set; }

    public DateTime? ZER_Bis { get; set; }

    public double ZER_Std100 { get; set; }

    public string ZER_Text { get; set; }

    public double ZER_Km { get; set; }

    public float ZER_Ansatz { get; set; }

    public int ZER_Verrechnet { get; set; }

    public string ZER_Verrechnen { get; set; }

    /// <summary>
    /// Starts as NotSet until the cost type of the entry is assigned.
    /// </summary>
    public ErfassungKostenartType ZER_Type { get; set; } = ErfassungKostenartType.NotSet;

    /// <summary>
    /// Creation and change dates are nullable, so they stay empty until set.
    /// </summary>
    public DateTime? ZER_ErfDat { get; set; }

    public string ZER_ErfUser { get; set; }

    public DateTime? ZER_MutDat { get; set; }

    public string ZER_MutUser { get; set; }


    public int ZER_MAT_ID { get; set; }

    /// <summary>
    /// Auftrag
    /// </summary>
    public int ZER_RKA_ID_A { get; set; }

    /// <summary>
    /// (M)
    /// </summary>
    public int ZER_RKA_ID_W { get; set; }

    /// <summary>
    /// (P)
    /// </summary>
    public int ZER_ADR_ID { get; set; }

    /// <summary>
    /// (M)
    /// </summary>
    public string ZER_MOP_Nr { get; set; }

    /// <summary>
    /// (M)
    /// </summary>
    public int ZER_MOP_OPKey { get; set; }

    /// <summary>
    /// Projekt (M)
    /// </summary>
    public int ZER_MPR_AuftragsNr { get; set; }

    /// <summary>
    /// Projekt (M)
    /// </summary>
    public int ZER_MPR_LosNr { get; set; }

    /// <summary>
    /// PRONr
    /// Projekt (M)
    /// </summary>
    public string ZER_MPR_Nr { get; set; }

    public string ZER_Bezeichnung { get; set; }

    /// <summary>
    /// Holds the team Guid for entries made for a team; it stays null otherwise.
    /// </summary>
    public Guid? PT2_Team { get; set; }

    public KostenArtEntryType ZER_StdETyp { get; set; }

    public override string ToString()
    {
        return $"ZErfassung ID {Guid}, Date {ZER_Datum}, Start {ZER_Von}";
    }
}
