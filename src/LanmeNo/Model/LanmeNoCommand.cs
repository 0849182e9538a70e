/*
 * Bit flags that combine with bitwise OR; for example, FullNewSyncStart | ScanAllFiles gives 3,
 * and None (0) means no bit is set.
 */
namespace LanmeNo.Model;

[Flags]
public enum LanmeNoCommand
{
	None = 0,
	FullNewSyncStart = 1 << 0,
	ScanAllFiles = 1 << 1,
	CheckDataIntegrityNow = 1 << 2,
	FullNewSyncFinished = 1 << 3,
	TriggerAppsToResetAllData = 1 << 4,
}
