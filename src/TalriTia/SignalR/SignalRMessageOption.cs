/*
 * When a message is shown. Because None is -1, the default value 0 is ShowOnEachLogin, not None.
 */
namespace TalriTia.SignalR;

public enum SignalRMessageOption
{
	None = -1,
	ShowOnEachLogin = 0,
	ShowOnAppStartOnly = 1,
	ShowPermanent = 2,
}
