/*
 * Kinds of SignalR clients, numbered from Default (0) to All (4).
 */
namespace TalriTia.SignalR;

public enum ClientType
{
	Default,
	App,
	LanmeNo,
	BelegService,
	All,
}
