/*
 * Row type for the data table named by TableName: it holds a typed, keyed value per Dat_Mandant_ID
 * and Dat_LPE_ID, with a deletion flag, a timestamp and an optional Guid.
 */
namespace CloudService.Model.Database.Datatypes;

public class Data
{
    public virtual long Dat_ID { get; set; }
    public const string TableName = "Daten";
    private string dat_Typ;
    private string dat_Key;

    public int Dat_Mandant_ID { get; set; }

    public string Dat_Typ
    {
        get { return dat_Typ; }
        // Trim runs on every assignment, so stored type and key never keep leading or trailing
        // spaces; assigning null throws, because Trim is called on it.
        set { dat_Typ = value.Trim(); }
    }

    public string Dat_Key
    {
        get { return dat_Key; }
        set { dat_Key = value.Trim(); }
    }

    public int Dat_LPE_ID { get; set; }

    public string Dat_Value { get; set; }

    public string Dat_ValueAdapter { get; set; }

    public bool Dat_Geloescht { get; set; }

    public string Dat_Debug { get; set; }
    public DateTime Dat_TimeStamp { get; set; }

    public Guid? Dat_Guid { get; set; }

    public override string ToString()
    {
        return $"Data of Type {Dat_Typ} with ID {Dat_ID}";
    }
}
