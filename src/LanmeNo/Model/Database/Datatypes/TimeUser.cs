/*
 * Row type for the PT2_User table: one user's LPE id, names, password, group id and admin rights.
 */
namespace LanmeNo.Model.Database.Datatypes;

public class TimeUser
{
    public virtual int USR_ID { get; set; }
    public const string TableName = "PT2_User";

    public int USR_LPE_ID { get; set; }

    public string USR_UserName { get; set; }

    public string USR_Kurz { get; set; }

    public string USR_UserPW { get; set; }

    /// <summary>
    /// USR_BER_ID links the user to a group row by its BER_ID.
    /// </summary>
    public int USR_BER_ID { get; set; }

    public AdminPermissions USR_Admin { get; set; }

    /// <summary>
    /// Defaults to true, so a newly created user counts as an app user until it is changed.
    /// </summary>
    public virtual bool USR_IsAppUser { get; set; } = true;

    public virtual int LPE_Nr { get; set; }

    public override string ToString()
    {
        return $"User LPE_ID {USR_LPE_ID}, Name {USR_UserName}";
    }
}
