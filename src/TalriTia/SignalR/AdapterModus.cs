/*
 * Four write modes, with None first so an unset value reads as None.
 */
namespace TalriTia.SignalR;

public enum AdapterModus
{
	None,
	WriteAdapterValueOnly,
	WriteBoth,
	WriteValueOnly,
}
