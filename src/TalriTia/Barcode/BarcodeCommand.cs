/*
 * Barcode commands, with None as 0 and so the default value.
 */
namespace TalriTia.Barcode;

public enum BarcodeCommand
{
	None,
	Kommen,
	Gehen,
	Pause,
	Ende,
}
