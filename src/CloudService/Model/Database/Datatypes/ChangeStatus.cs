/*
 * Change-record states with explicit values, so each name keeps its number; Error is 9 and Skip is
 * 10.
 */
namespace CloudService.Model.Database.Datatypes;

public enum ChangeStatus
{
	New = 0,
	Fetched = 1,
	Processed = 2,
	ProcessedBlue = 3,
	ConfirmedToApp = 4,
	Error = 9,
	Skip = 10,
}
