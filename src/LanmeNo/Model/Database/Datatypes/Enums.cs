/*
 * Shared enums for permissions, cost-type entry kinds and allowed time-entry modes. Explicit
 * values keep each stored number fixed, and NotSet (99) is the only value outside 0 to 9.
 */
namespace LanmeNo.Model.Database.Datatypes;

public enum GroupPermission
{
	Hide = 0,
    ReadOnly = 1,
    Edit = 2
}

public enum AdminPermissions
{
	NoPermission = 0,
	AdminPermission = 1,
}
public enum ErfassungKostenartType
{
	StundenNichtVerrechnen = 0,
	StundenMa = 1,
	StundenMaMitFaktor = 2,
	Leistung = 3,
	SpesenVerrechnen = 4,
	km = 5,
	SpesenNichtVerrechnen = 6,
	Material = 9,
	NotSet = 99, //Mobile App
}
public enum KostenArtEntryType
{
	All = 0,
	StartStopOnly = 1,
	DurationOnly = 2
}
