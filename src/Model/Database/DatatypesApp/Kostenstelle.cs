/*
 * Maps rows of PT2_Kostenstellen keyed by ZKS_Nr, which also serves as DbKey and list Filter;
 * Zusatztext is always empty for this type.
 */
using LanmeNo.Model.Database.Datatypes;
using PocketTime.Model.Database.Interfaces;
using SQLite;

namespace PocketTime.Model.Database.DatatypesApp;

[Table("PT2_Kostenstellen")]
public class Kostenstelle : IAppTypeBase, IObjectSelectionType
{
	public const string TableName = $"PT2_Kostenstellen";

	string IAppTypeBase.TableName => TableName;

    [Ignore]
    public string DbKey { get => ZKS_Nr; set => ZKS_Nr = value; }

    [PrimaryKey]
    public virtual string ZKS_Nr { get; set; } = null!;
	public string ZKS_Bezeichnung { get; set; } = null!;
	public override string ToString()
	{
		return "Kostenstelle ID " + ZKS_Nr;
	}

	/// <summary>
	/// Falls back to an empty string when ZKS_Bezeichnung is null.
	/// </summary>
	public string Bezeichnung => ZKS_Bezeichnung ?? "";

	public string Filter => ZKS_Nr;
	public string Zusatztext => "";
	public string IdColumnName { get; } = "ZKS_Nr";
	public string ListHeader { get; set; } = "";
	public string ListDetail { get; set; } = "";
}
