/*
 * Maps a PT2_Projektphasen row made of key ID, a PPH_PRO_ID integer, optional start and end dates
 * and a Kostenart text. The attributes are written fully qualified because the file has no SQLite
 * using. DbKey parses ID with int.Parse.
 */
using LanmeNo.Model.Database;

using TalriTia;
using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;
using PocketTime.UserInterface;

namespace PocketTime.Model.Database.DatatypesApp;

[SQLite.TableAttribute("PT2_Projektphasen")]
public class Projektphasen : IAppTypeBase {
    public const string TableName = "PT2_Projektphasen";

    string IAppTypeBase.TableName => TableName;

    [SQLite.PrimaryKeyAttribute]
    public int ID {
        get; set;
    }
    public int PPH_PRO_ID {
        get; set;
    }
    public DateTime? PPH_Start {
        get; set;
    }
    public DateTime? PPH_Ende {
        get; set;
    }

    [SQLite.Ignore]
    public string DbKey {
        get {
            return ID.ToString();
        }
        set {
            ID = int.Parse(value);
        }
    }

    public string IdColumnName => "ID";

    public string Kostenart {
        get; set;
    } = "";

}
