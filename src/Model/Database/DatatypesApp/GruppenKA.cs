/*
 * Maps a PT2_GruppenKA row made of an integer key GKA_ID, an integer GKA_BER_ID and optional
 * GKA_KA text. DbKey turns GKA_ID into text and back through int.Parse, and IdColumnName names the
 * key column.
 */
using LanmeNo.Model.Database.Datatypes;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;


[TableAttribute("PT2_GruppenKA")]
public class GruppenKA : IAppTypeBase {

    public const string TableName = "PT2_GruppenKA";

    string IAppTypeBase.TableName => TableName;

    [PrimaryKeyAttribute]
    public int GKA_ID { get; set; }

    public int GKA_BER_ID { get; set; }

    public string? GKA_KA { get; set; }

    public override string ToString() {
        return $"GruppenKA GKA_ID {GKA_ID}";
    }

    [Ignore]
    public string DbKey {
        get {
            return GKA_ID.ToString();
        }
        set {
            GKA_ID = int.Parse(value);
        }
    }

    public string IdColumnName {
        get;
    } = "GKA_ID";
}
