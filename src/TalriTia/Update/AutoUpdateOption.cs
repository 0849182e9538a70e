/*
 * Update rollout choices, with NoAutoUpdate as 0 and so the default.
 */
namespace TalriTia.Update;

public enum AutoUpdateOption
{
	NoAutoUpdate,
	AutoUpdateFastRollout,
	AutoUpdateSlowRollout,
	AutoUpdateNightObligatory,
}
