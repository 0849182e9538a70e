/*
 * Holds the marker characters and keywords the barcode parser matches against, plus the raw text
 * it consumes. The private constructor stores the input, which the parse steps then shorten in
 * place.
 */
namespace TalriTia.Barcode;

public partial class TimeBarcode
{
    public string Faktura { get; private set; } = "";


    private const char CodeObject = '$';
    private const char CodeKostenart = '/';
    private const char CodeMaterial = 'M';
    private const char CodeText = 'T';
    private const char CodeKostenstelle = 'K';

    private const char CodeFaktura = 'F';

    private const char CodeSplitExtraParameters = '*';

    /// <summary>
    /// A two-character prefix: "$." marks an address, so ParseObject must test it before the
    /// single-letter object types.
    /// </summary>
    private const string CodeAdresse = "$.";

    private const string CodeKommen = "KOMMT";
    private const string CodeGehen = "GEHT";
    private const string CodePause = "PAUSE";

    private const string CodeEnde = "ENDE";

    private string _barcode;

    /// <summary>
    /// Instances come only from ParseBarcode; each parse step cuts its part off _barcode, so the
    /// field ends up holding what is left over.
    /// </summary>
    private TimeBarcode(string barcode)
    {
        _barcode = barcode;
    }
}
