/*
 * Maps rows of the PT2_Kostenarten SQLite table to objects that serve both as app records and as
 * selectable list items, with ZKA_Nr as the key, DbKey and Filter. AddColumns upgrades an older
 * table by adding Zusatztext. Kilometer and Spesen are empty subclasses mapped to the same table,
 * so all three types read and write the same rows.
 */
using LanmeNo.Model.Database.Datatypes;
using TalriTia;
using TalriTia.Database;
using PocketTime.Model.Database.Interfaces;
using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;

[Table("PT2_Kostenarten")]
public class Kostenart : IAppTypeBase, IObjectSelectionType
{
	/// <summary>
	/// Built with nameof, so it follows any rename of ZKA_TYPE.
	/// </summary>
	public const string ColNameZKA_TYPE = nameof(ZKA_TYPE);
	public const string TableName = $"PT2_Kostenarten";

	string IAppTypeBase.TableName => TableName;

	[PrimaryKey]
	public virtual string ZKA_Nr { get; set; } = null!;

	public string ZKA_Bezeichnung {get;set;} = null!;
	public KostenArtEntryType ZKA_StdETyp { get; set; }
	public int? ZKA_Eigensch {get;set;}
	public ErfassungKostenartType ZKA_TYPE { get; set; }
	public string ZKA_KS { get; set; } = null!;
	public string FakturaCode { get; set; } = null!;
	public override string ToString()
	{
		return "Kostenart ID " + ZKA_Nr;
	}

	/// <summary>
	/// Ignored by the mapper because it only aliases ZKA_Nr; without the attribute it would become
	/// a second column.
	/// </summary>
	[Ignore]
	public string DbKey { get => ZKA_Nr; set => ZKA_Nr = value; }

	/// <summary>
	/// Never null: falls back to an empty string when ZKA_Bezeichnung is null.
	/// </summary>
	public string Bezeichnung => ZKA_Bezeichnung ?? "";

	public string Filter => ZKA_Nr;
    public string IdColumnName { get; } = "ZKA_Nr";
    public string ListHeader { get; set; } = "";
    public string ListDetail { get; set; } = "";
	public string Zusatztext { get; set; } = "";

	internal static async Task<bool> AddColumns(SQLiteAsyncConnection conn)
	{
		var wasAnythingUpdated = false;
		// Checking first lets repeated runs skip the ALTER TABLE, which SQLite rejects for a
		// column that already exists.
		if (!await conn.TableHasColumn(TableName, nameof(Zusatztext)))
		{
			Log.logger.Info($"Add Column for Table {TableName}: {nameof(Zusatztext)}");
			await conn.ExecuteAsync($"ALTER TABLE {TableName} ADD COLUMN {nameof(Zusatztext)} TEXT default null");
			wasAnythingUpdated = true;
		}
		// True only when the column was actually added.
		return wasAnythingUpdated;
	}
}
[Table("PT2_Kostenarten")]
public class Kilometer : Kostenart
{
}
[Table("PT2_Kostenarten")]
public class Spesen : Kostenart
{
}
