/*
 * Stores rows of PT2_Praesenz keyed by a Guid, adding sync state, a deletion flag and ignored
 * aliases over the ZPZ_ columns to TypeZPraesenzzeit. Like TypeZErfassungApp, it offers
 * content-based equality, a shallow Clone, lookup from a query dictionary and an AddColumns step
 * for PT2_Team.
 */
using LanmeNo.Model.Database.Datatypes;
using TalriTia;
using TalriTia.Database;
using TalriTia.DateTimeHelper;
using PocketTime.Model.Database.Interfaces;
using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;

[Table("PT2_Praesenz")]
public class TypeZPraesenzzeitApp : TypeZPraesenzzeit, IEditableType, IDateTypeWithStartStop
{
	public const string TableName = $"PT2_Praesenz";
	public const string ColNameZPZ_LPE_ID = nameof(ZPZ_LPE_ID);

    [PrimaryKey]
    public override Guid Guid { get; set; }

	string IAppTypeBase.TableName => TableName;
    public SyncStatus SyncStatus { get; set; }
    public override string ToString()
    {
        return $"ZPraesenz ID {Guid}";
    }

	public object? Clone()
	{
		return MemberwiseClone();
	}
	/// <summary>
	/// Compares only the date, ZPZ_LPE_ID, start, end, ZPZ_Std100 and Deleted; the key and audit
	/// fields are ignored, and any two pre-1980 dates count as equal.
	/// </summary>
	public override bool Equals(object? obj)
	{
		TypeZPraesenzzeitApp? item = obj as TypeZPraesenzzeitApp;
		if (item == null) return false;
		bool sameDate = ZPZ_Datum == item.ZPZ_Datum;
		if (ZPZ_Datum < new DateTime(1980, 1, 1) && item.ZPZ_Datum < new DateTime(1980, 1, 1))
		{
			//dateFromTo TimeOnly.MinValue ergibt ungenaues Ergebnis
			//Fix default Date
			sameDate = true;
		}
		return (sameDate
			&& ZPZ_LPE_ID == item.ZPZ_LPE_ID
			&& DateTimeHelper.IsTimeEqualIgnoreSeconds(ZPZ_Von, item.ZPZ_Von)
			&& DateTimeHelper.IsTimeEqualIgnoreSeconds(ZPZ_Bis, item.ZPZ_Bis)
			&& ZPZ_Std100 == item.ZPZ_Std100
			&& Deleted == item.Deleted
			);
	}
	/// <summary>
	/// Leaves out start and end because Equals compares them loosely, and folds pre-1980 dates to
	/// match Equals.
	/// </summary>
	public override int GetHashCode()
	{
		var hash = new HashCode();
		hash.Add(ZPZ_LPE_ID);
		hash.Add(ZPZ_Datum < new DateTime(1980, 1, 1) ? DateTime.MinValue : ZPZ_Datum);
		hash.Add(ZPZ_Std100);
		hash.Add(Deleted);
		return hash.ToHashCode();
	}


	[Ignore]
	public string DbKey { get => Guid.ToString(); set => Guid = Guid.Parse(value); }
	public bool Deleted { get; set; }


	[Ignore]
	public string MutUser
	{
		get => ZPZ_MutUser;
		set => ZPZ_MutUser = value;
	}
	[Ignore]
	public string ErfUser
	{
		get => ZPZ_ErfUser;
		set => ZPZ_ErfUser = value;
	}
	[Ignore]
	public DateTime? MutDat
	{
		get => ZPZ_MutDat;
		set => ZPZ_MutDat = value;
	}
	[Ignore]
	public DateTime? ErfDat
	{
		get => ZPZ_ErfDat;
		set => ZPZ_ErfDat = value;
	}
	[Ignore]
	public DateOnly Date
	{
		// Stores midnight of the date, dropping any time of day.
		get => DateOnly.FromDateTime(ZPZ_Datum); set => ZPZ_Datum = value.ToDateTime(TimeOnly.MinValue);
	}
	public SmartSyncStatus SmartSyncStatus { get; set; }

	[Ignore]
	public DateTime? TimeStart
	{
		get => ZPZ_Von;
		set => ZPZ_Von = value;
	}
	[Ignore]
	public DateTime? TimeEnd
	{
		get => ZPZ_Bis;
		set => ZPZ_Bis = value;
	}
	[Ignore]
	public double Duration
	{
		get => ZPZ_Std100;
		set => ZPZ_Std100 = value;
	}
	[Ignore]
	public int LpeId { get => ZPZ_LPE_ID; set => ZPZ_LPE_ID = value; }
	[Ignore]
	public bool IsTeam => PT2_Team != null && PT2_Team != Guid.Empty;

	internal static TypeZPraesenzzeitApp? GetFromQueryDict(IDictionary<string, object> query)
	{
		// Null when the key "TypeZPraesenzzeitApp" is missing or holds another type.
		if (query.TryGetValue(nameof(TypeZPraesenzzeitApp), out var idObj) && idObj is TypeZPraesenzzeitApp entry)
		{
			return entry;
		}
		return null;
	}
	public string IdColumnName { get; } = "Guid";

	internal static async Task AddColumns(SQLiteAsyncConnection conn)
	{
		// Runs the ALTER only when the column is missing, since SQLite rejects adding an existing
		// column.
		if (!await conn.TableHasColumn(TableName, "PT2_Team"))
		{
			Log.logger.Info($"Add Column for Table {TableName}: PT2_Team");
			await conn.ExecuteAsync($"ALTER TABLE {TableName} ADD COLUMN PT2_Team varchar(36) default null");
		}
	}
}
