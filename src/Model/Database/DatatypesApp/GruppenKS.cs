/*
 * Maps a PT2_GruppenKS row made of an integer key GKS_ID, an integer GKS_BER_ID and optional
 * GKS_KS text. DbKey turns GKS_ID into text and back through int.Parse, and IdColumnName names the
 * key column.
 */
using LanmeNo.Model.Database.Datatypes;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;


[TableAttribute("PT2_GruppenKS")]
public class GruppenKS : IAppTypeBase {

    public const string TableName = "PT2_GruppenKS";

    string IAppTypeBase.TableName => TableName;

    [PrimaryKeyAttribute]
    public int GKS_ID { get; set; }

    public int GKS_BER_ID { get; set; }

    public string? GKS_KS { get; set; }

    public override string ToString() {
        return $"GruppenKS GKS_ID {GKS_ID}";
    }

    [Ignore]
    public string DbKey {
        get {
            return GKS_ID.ToString();
        }
        set {
            GKS_ID = int.Parse(value);
        }
    }

    public string IdColumnName {
        get;
    } = "GKS_ID";
}
