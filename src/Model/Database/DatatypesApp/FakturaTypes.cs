/*
 * Maps a PT2_FakturaTypes row whose primary key is the string Code, paired with a Caption. Because
 * the key is already text, DbKey reads and writes Code directly without parsing, and IdColumnName
 * names that same column.
 */
using LanmeNo.Model.Database;

using TalriTia;
using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;


[TableAttribute("PT2_FakturaTypes")]
public class FakturaTypesDto : IAppTypeBase {
    public const string TableName = "PT2_FakturaTypes";

    public const string Verrechnen = "V";

    string IAppTypeBase.TableName => TableName;

    [IgnoreAttribute]
    public string DbKey {
        get {
            return Code;
        }
        set {
            Code = value;
        }
    }

    public string IdColumnName {
        get {
            return "Code";
        }
    }

    [PrimaryKeyAttribute]
    public string Code { get; set; } = "";

    public string Caption { get; set; } = "";

    public override string ToString() {
        return "FakturaTypes Code " + Code + ", Caption  " + Caption;
    }
}
