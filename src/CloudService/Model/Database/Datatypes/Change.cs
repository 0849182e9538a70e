/*
 * Row type for the change table named by TableName: each row holds one queued change for a
 * QUE_Mandant_ID, with type, key, value, status, an optional Guid and a timestamp. ToString prints
 * the id, timestamp, type and Guid for logging.
 */
namespace CloudService.Model.Database.Datatypes;

public class Change
{
    public virtual long QUE_ID { get; set; }
    /// <summary>
    /// TableName is a const, so it belongs to the type and is not stored or mapped per row.
    /// </summary>
    public const string TableName = "Aenderungen";

    public int QUE_Mandant_ID { get; set; }

    public string QUE_Typ { get; set; }

    public string QUE_Key { get; set; }

    public string QUE_Value { get; set; }

    public string QUE_ValueAdapter { get; set; }

    public ChangeStatus QUE_Status { get; set; }

    public Guid? QUE_Guid { get; set; }

    public DateTime QUE_TimeStamp { get; set; }

    public string QUE_Debug { get; set; }

    public override string ToString()
    {
        return $"Change with ID {QUE_ID}, timestamp: {QUE_TimeStamp} for Type {QUE_Typ}, Guid {QUE_Guid}";
    }
}
