/*
 * Maps a PT2_GruppenTeam row made of an integer key GTE_ID and two integers, GTE_BER_ID and
 * GTE_LPE. DbKey turns GTE_ID into text and back through int.Parse, which throws on non-numeric
 * input, and IdColumnName names the key column.
 */
using LanmeNo.Model.Database.Datatypes;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;


[TableAttribute("PT2_GruppenTeam")]
public class GruppenTeam : IAppTypeBase {

    public const string TableName = "PT2_GruppenTeam";

    string IAppTypeBase.TableName => TableName;

    [PrimaryKeyAttribute]
    public int GTE_ID { get; set; }

    public int GTE_BER_ID { get; set; }

    public int GTE_LPE { get; set; }

    public override string ToString() {
        return $"GruppenTeam GTE_ID {GTE_ID}";
    }

    [Ignore]
    public string DbKey {
        get {
            return GTE_ID.ToString();
        }
        set {
            GTE_ID = int.Parse(value);
        }
    }

    public string IdColumnName {
        get;
    } = "GTE_ID";
}
