/*
 * Stores rows of PT2_Erfassung keyed by a Guid and adds sync state, a deletion flag and display
 * lines on top of TypeZErfassung. Ignored alias properties expose the ZER_ columns under the names
 * the shared interfaces use. Equals and GetHashCode compare by content rather than by key.
 * GetErfassungType and GetErfassungArt pick the object an entry is linked to. New entries come
 * from InitializeNew or Reset, and AddColumns adds PT2_Team to older tables.
 */
using LanmeNo.Model.Database.Datatypes;
using TalriTia;
using TalriTia.Database;
using TalriTia.DateTimeHelper;
using TalriTia.EnumUtil;
using PocketTime.Model.Database.Interfaces;
using SQLite;


namespace PocketTime.Model.Database.DatatypesApp;

[Table("PT2_Erfassung")]
public class TypeZErfassungApp : TypeZErfassung, IEditableType, IDateTypeWithStartStop
{
	public const string TableName = $"PT2_Erfassung";
	public const string ColNameZER_LPE = nameof(ZER_LPE);

	/// <summary>
	/// Overridden only to mark the Guid as this table's primary key.
	/// </summary>
	[PrimaryKey]
	public override Guid Guid { get; set; }

	string IAppTypeBase.TableName => TableName;
	public SyncStatus SyncStatus { get; set; }

	/// <summary>
	/// Shallow copy: any reference-typed members are shared with the original.
	/// </summary>
	public object? Clone()
	{
		return MemberwiseClone();
	}
	/// <summary>
	/// The setter throws FormatException for text that is not a Guid.
	/// </summary>
	[Ignore]
	public string DbKey { get => Guid.ToString(); set => Guid = Guid.Parse(value); }
	public bool Deleted { get; set; }

	public string Zeile1 { get; set; } = null!;
	public string Zeile2 { get; set; } = null!;
	public string Einheit { get; set; } = null!;
	[Ignore]
	public string Verrechnen
	{
		get => ZER_Verrechnen;
		set => ZER_Verrechnen = value;
	}
	[Ignore]
	public string MutUser
	{
		get => ZER_MutUser;
		set => ZER_MutUser = value;
	}
	[Ignore]
	public string ErfUser
	{
		get => ZER_ErfUser;
		set => ZER_ErfUser = value;
	}
	[Ignore]
	public DateTime? MutDat
	{
		get => ZER_MutDat;
		set => ZER_MutDat = value;
	}
	[Ignore]
	public DateTime? ErfDat
	{
		get => ZER_ErfDat;
		set => ZER_ErfDat = value;
	}
	[Ignore]
	public DateTime? TimeStart
	{
		get => ZER_Von;
		set => ZER_Von = value;
	}
	[Ignore]
	public DateTime? TimeEnd
	{
		get => ZER_Bis;
		set => ZER_Bis = value;
	}
	[Ignore]
	public double Duration
	{
		get => ZER_Std100;
		set => ZER_Std100 = value;
	}

	/// <summary>
	/// Returns the first positive id in a fixed order. For example, ZER_ADR_ID 0 and ZER_PRO 12
	/// give (Projekt, 12) even when ZER_RKA_ID_A is also set. With no positive id, the result is
	/// (Intern, 0).
	/// </summary>
	public (ObjectType, int) GetErfassungType()
	{
		if (ZER_ADR_ID > 0) return (ObjectType.Address, ZER_ADR_ID);
		if (ZER_PRO > 0) return (ObjectType.Projekt, ZER_PRO);
		if (ZER_RKA_ID_A > 0) return (ObjectType.Auftrag, ZER_RKA_ID_A);
		if (ZER_RKA_ID_W > 0) return (ObjectType.Werkauftrag, ZER_RKA_ID_W);
		return (ObjectType.Intern, 0);
	}
	/// <summary>
	/// A positive ZER_MAT_ID wins over the type; otherwise the Spesen and km types decide, and then
	/// any non-empty ZER_ZKA means Kostenart. The second item is the material id, 0 for Default, or
	/// ZER_ZKA with null read as "".
	/// </summary>
	public (ObjectType, object) GetErfassungArt()
	{
		if (ZER_MAT_ID > 0) return (ObjectType.Material, ZER_MAT_ID);
		if (ZER_Type.In(ErfassungKostenartType.SpesenVerrechnen, ErfassungKostenartType.SpesenNichtVerrechnen)) return (ObjectType.Spesen, ZER_ZKA ?? "");
		if (ZER_Type == ErfassungKostenartType.km) return (ObjectType.Km, ZER_ZKA ?? "");
		if (!string.IsNullOrEmpty(ZER_ZKA)) return (ObjectType.Kostenart, ZER_ZKA ?? "");
		return (ObjectType.Default, 0);
	}
	/// <summary>
	/// Content equality that ignores Guid, sync states and the audit user and date fields, so
	/// copies with different keys but the same data are equal. A null argument or one of another
	/// type gives false.
	/// </summary>
	public override bool Equals(object? obj)
	{
		TypeZErfassungApp? item = obj as TypeZErfassungApp;
		if (item == null) return false;
		bool sameDate = ZER_Datum == item.ZER_Datum;
		if (ZER_Datum < new DateTime(1980, 1, 1) && item.ZER_Datum < new DateTime(1980, 1, 1))
		{
			//dateFromTo TimeOnly.MinValue ergibt ungenaues Ergebnis
			//Fix default Date
			sameDate = true;
		}
		// Start and end go through IsTimeEqualIgnoreSeconds instead of ==. Null strings count as
		// empty, so null and "" match.
		return (sameDate
			&& ZER_LPE == item.ZER_LPE
			&& ZER_PRO == item.ZER_PRO
			&& (ZER_ZKA ?? "") == (item.ZER_ZKA ?? "")
			&& (ZER_ZKS ?? "") == (item.ZER_ZKS ?? "")
			&& ZER_Type == item.ZER_Type
			&& DateTimeHelper.IsTimeEqualIgnoreSeconds(ZER_Von, item.ZER_Von)
			&& DateTimeHelper.IsTimeEqualIgnoreSeconds(ZER_Bis, item.ZER_Bis)
			&& ZER_Std100 == item.ZER_Std100
			&& (ZER_Text ?? "") == (item.ZER_Text ?? "")
			&& ZER_Km == item.ZER_Km
			&& ZER_Verrechnen == item.ZER_Verrechnen
			&& ZER_MAT_ID == item.ZER_MAT_ID
			&& ZER_RKA_ID_A == item.ZER_RKA_ID_A
			&& ZER_RKA_ID_W == item.ZER_RKA_ID_W
			&& ZER_ADR_ID == item.ZER_ADR_ID
			&& ZER_MOP_Nr == item.ZER_MOP_Nr
			&& ZER_MOP_OPKey == item.ZER_MOP_OPKey
			&& ZER_MPR_AuftragsNr == item.ZER_MPR_AuftragsNr
			&& ZER_MPR_LosNr == item.ZER_MPR_LosNr
			&& ZER_MPR_Nr == item.ZER_MPR_Nr
			&& (ZER_Bezeichnung ?? "") == (item.ZER_Bezeichnung ?? "")
			&& ZER_StdETyp == item.ZER_StdETyp
			&& Deleted == item.Deleted
			);
	}
	/// <summary>
	/// Uses the same fields as Equals except ZER_Von and ZER_Bis. Those are compared loosely, so
	/// hashing their exact values could give equal entries different hashes.
	/// </summary>
	public override int GetHashCode()
	{
		var hash = new HashCode();
		hash.Add(ZER_LPE);
		hash.Add(ZER_PRO);
		hash.Add(ZER_ZKA ?? "");
		hash.Add(ZER_ZKS ?? "");
		hash.Add(ZER_Type);
		// Folds every pre-1980 date into one value, matching the date rule in Equals.
		hash.Add(ZER_Datum < new DateTime(1980, 1, 1) ? DateTime.MinValue : ZER_Datum);
		hash.Add(ZER_Std100);
		hash.Add(ZER_Text ?? "");
		hash.Add(ZER_Km);
		hash.Add(ZER_Verrechnen);
		hash.Add(ZER_MAT_ID);
		hash.Add(ZER_RKA_ID_A);
		hash.Add(ZER_RKA_ID_W);
		hash.Add(ZER_ADR_ID);
		hash.Add(ZER_MOP_Nr);
		hash.Add(ZER_MOP_OPKey);
		hash.Add(ZER_MPR_AuftragsNr);
		hash.Add(ZER_MPR_LosNr);
		hash.Add(ZER_MPR_Nr);
		hash.Add(ZER_Bezeichnung ?? "");
		hash.Add(ZER_StdETyp);
		hash.Add(Deleted);
		return hash.ToHashCode();
	}
	/// <summary>
	/// Turns the entry into a fresh one starting at von, with a new Guid and New sync state.
	/// ZER_LPE, ZER_Datum, ZER_ZKS and the ZER_ADR_ID, ZER_PRO and ZER_RKA ids are left unchanged.
	/// </summary>
	internal void Reset(DateTime von)
	{
		ZER_ZKA = "";
		ZER_Text = "";
		ZER_MAT_ID = 0;
		ZER_Type = ErfassungKostenartType.NotSet;
		Verrechnen = FakturaTypesDto.Verrechnen;
		ZER_Von = von;
		ZER_Bis = null;
		ZER_Std100 = 0;
		// One DateTime.Now call feeds both fields, so they hold the identical value.
		ZER_MutDat = ZER_ErfDat = DateTime.Now;
		Guid = Guid.NewGuid();
		this.SyncStatus = SyncStatus.New;
		this.SmartSyncStatus = SmartSyncStatus.Ok;
	}
	/// <summary>
	/// Returns null when the key "TypeZErfassungApp" is missing or holds a value of another type.
	/// </summary>
	internal static TypeZErfassungApp? GetFromQueryDict(IDictionary<string, object> query)
	{
		if (query.TryGetValue(nameof(TypeZErfassungApp), out var idObj) && idObj is TypeZErfassungApp entry)
		{
			return entry;
		}
		return null;
	}

	/// <summary>
	/// ZER_Datum keeps only the date while ZER_Von keeps the time; a start at 14:30 gives Datum at
	/// midnight and Von at 14:30.
	/// </summary>
	public static TypeZErfassungApp InitializeNew(DateTime timeStart, int lpeId)
	{
		return new TypeZErfassungApp() { ZER_Datum = timeStart.Date, SyncStatus = SyncStatus.New, ZER_LPE = lpeId, ZER_Von = timeStart, Guid = Guid.NewGuid() };
	}
	public string IdColumnName { get; } = "Guid";

	[Ignore]
	public DateOnly Date
	{
		// The setter stores midnight, dropping any time of day held in ZER_Datum.
		get => DateOnly.FromDateTime(ZER_Datum); set => ZER_Datum = value.ToDateTime(TimeOnly.MinValue);
	}
	public SmartSyncStatus SmartSyncStatus { get; set; }
	[Ignore]
	public int LpeId { get => ZER_LPE; set => ZER_LPE = value; }
	[Ignore]
	public bool IsTeam => PT2_Team != null && PT2_Team != Guid.Empty;

	/// <summary>
	/// Existing rows get a null PT2_Team, so IsTeam is false for them.
	/// </summary>
	public static async Task AddColumns(SQLiteAsyncConnection conn)
	{
		if (!await conn.TableHasColumn(TableName, "PT2_Team"))
		{
			Log.logger.Info($"Add Column for Table {TableName}: PT2_Team");
			await conn.ExecuteAsync($"ALTER TABLE {TableName} ADD COLUMN PT2_Team varchar(36) default null");
		}
	}
}
