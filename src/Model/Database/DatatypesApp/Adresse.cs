/*
 * Maps a row of the PT2_Adressen table for SQLite-net, with ADR_ID as the primary key and the ADR_
 * columns stored as text. It also supplies the selection, HTML, faktura-code and cost-centre
 * members that its interfaces require. Filter comes from ADR_Nr, Bezeichnung echoes ListHeader,
 * PT2_KS is always null and Zusatztext is always empty.
 */
using LanmeNo.Model.Database;

using TalriTia.Database;

using PocketTime.Model.Database.Interfaces;

using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;

[TableAttribute("PT2_Adressen")]
public class Adresse : SqliteFilter, IAppTypeBase, IObjectSelectionType, IHtmlObject, ITypeFakturaCode, ITypeKostenstelle {
    public const string TableName = "PT2_Adressen";

    string IAppTypeBase.TableName => TableName;

    /// <summary>
    /// Primay Key
    /// </summary>
    [PrimaryKey]
    public virtual int ADR_ID {
        get; set;
    }
    public string? ADR_Name {
        get; set;
    }
    public string? ADR_Nr {
        get; set;
    }
    public string? ADR_Ort {
        get; set;
    }
    public string? ADR_Strasse {
        get; set;
    }
    public string? ADR_Vorname {
        get; set;
    }
    public string? ADR_Zusatz {
        get; set;
    }
    public string? ADR_PLZ {
        get; set;
    }

    /// <summary>
    /// Text form of ADR_ID for code that handles keys as strings. The setter uses int.Parse, so
    /// "42" sets ADR_ID to 42 and non-numeric text throws FormatException.
    /// </summary>
    [Ignore]
    public string DbKey {
        get {
            return ADR_ID.ToString();
        }
        set {
            ADR_ID = int.Parse(value);
        }
    }

    public override string ToString() {
        return $"Adresse ID {ADR_ID}";
    }

    /// <summary>
    /// Returns ListHeader rather than any ADR_ column, so it stays empty until something assigns
    /// ListHeader.
    /// </summary>
    [Ignore]
    public string? Bezeichnung {
        get {
            return ListHeader;
        }
    }

    /// <summary>
    /// A null ADR_Nr becomes an empty string, so filtering code never sees null here.
    /// </summary>
    public string Filter {
        get {
            return ADR_Nr ?? "";
        }
    }

    public string? PT2_KS => null;

    public string Zusatztext => "";

    public string IdColumnName {
        get;
    } = "ADR_ID";

    public string ListHeader {
        get; set;
    } = "";

    public string ListDetail {
        get; set;
    } = "";

    public string Html {
        get; set;
    } = "";

    public string FakturaCode {
        get; set;
    } = "";
}
