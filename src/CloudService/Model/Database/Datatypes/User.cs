/*
 * Row type for the Users table, linking a user name, short name and password to a Mandant and an
 * LPE id.
 */
namespace CloudService.Model.Database.Datatypes;

public class User
{
    public virtual int USR_UserID { get; set; }
    public const string TableName = "Users";

    public string USR_UserName { get; set; }

    public string USR_Kurz { get; set; }

    public string USR_UserPW { get; set; }

    public int USR_Mandant_ID { get; set; }

    public int USR_LPE_ID { get; set; }
}
