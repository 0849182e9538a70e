/*
 * Object kinds a barcode can refer to, with None (0) as the default.
 */
namespace TalriTia.Barcode;

public enum BarcodeObject
{
	None,
	Adresse,
	Auftrag,
	Werkauftrag,
	Projekt,
}
