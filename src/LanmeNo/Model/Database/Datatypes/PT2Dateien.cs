/*
 * Row type for the PT2_Dateien table describing one stored file, keyed by Guid and linked to an
 * object id and a ZER record.
 */
namespace LanmeNo.Model.Database.Datatypes;

public class PT2Dateien
{
    public virtual Guid Guid { get; set; }

    public const string TableName = "PT2_Dateien";

    public PocketTime.Model.ObjectType DAT_PLD_ID { get; set; }

    public int DAT_OBJ_ID { get; set; }

    /// <summary>
    /// A new instance defaults to type "jpg" and to empty file name, description and path, not
    /// null.
    /// </summary>
    public string DAT_Typ { get; set; } = "jpg";

    public string DAT_FileName { get; set; } = "";

    public string DAT_Beschreibung { get; set; } = "";

    public bool DAT_IstUnterschrift { get; set; }

    public DateTime DAT_FileTimeStamp { get; set; }

    public virtual Guid ZER_Guid { get; set; }
    
    /// <summary>
    /// ZER_Guid, ZER_ID, NurBeschreibung and DAT_Pfad are virtual like the Guid key, so a subclass
    /// can override them.
    /// </summary>
    public virtual int ZER_ID { get; set; }

    public virtual bool NurBeschreibung { get; set; }

    public virtual string DAT_Pfad { get; set; } = "";

    public override string ToString()
    {
        return $"PT2_Dateien with Guid {Guid} and file {DAT_FileName} of type {DAT_PLD_ID}";
    }
}
