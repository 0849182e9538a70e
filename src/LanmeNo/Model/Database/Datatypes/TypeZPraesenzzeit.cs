/*
 * Row type for a presence time entry keyed by Guid: the person, date, optional start and end,
 * hours, audit fields and an optional team Guid.
 */
namespace LanmeNo.Model.Database.Datatypes;

public class TypeZPraesenzzeit
{
    public virtual Guid Guid { get; set; }

    public int ZPZ_LPE_ID { get; set; }

    public DateTime ZPZ_Datum { get; set; }

    /// <summary>
    /// Start and end are nullable, so a record may hold hours without a complete time span.
    /// </summary>
    public DateTime? ZPZ_Von { get; set; }

    public DateTime? ZPZ_Bis { get; set; }

    public double ZPZ_Std100 { get; set; }

    public DateTime? ZPZ_ErfDat { get; set; }

    public string ZPZ_ErfUser { get; set; }

    public DateTime? ZPZ_MutDat { get; set; }

    public string ZPZ_MutUser { get; set; }

    public Guid? PT2_Team { get; set; }

    public override string ToString()
    {
        return $"ZPräsent ID {Guid}";
    }
}
