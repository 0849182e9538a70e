/*
 * Maps a PT2_GruppenFaktura row made of an integer key GFT_ID, an integer GFT_BER_ID and an
 * optional GFT_Code. DbKey exposes GFT_ID as text and parses it back with int.Parse, which throws
 * on non-numeric input. IdColumnName names the key column.
 */
using LanmeNo.Model.Database.Datatypes;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;


[TableAttribute("PT2_GruppenFaktura")]
public class GruppenFakturaTypes : IAppTypeBase {

    public const string TableName = "PT2_GruppenFaktura";

    string IAppTypeBase.TableName => TableName;

    [PrimaryKeyAttribute]
    public int GFT_ID { get; set; }

    public int GFT_BER_ID { get; set; }

    public string? GFT_Code { get; set; }

    public override string ToString() {
        return $"GruppenFakturaTypes GFT_ID {GFT_ID}";
    }

    [Ignore]
    public string DbKey {
        get {
            return GFT_ID.ToString();
        }
        set {
            GFT_ID = int.Parse(value);
        }
    }

    public string IdColumnName {
        get;
    } = "GFT_ID";
}
