/*
 * Parses a scanned time barcode into command, object, cost type and extra fields. ParseBarcode
 * rejects text containing "//" and returns right away for a command keyword. Otherwise it strips
 * "*"-separated extras from the right, then the part after the last "/" as Kostenart, and reads
 * what is left as an object. For "$A123/ST*MX9" this gives MatNr "X9", Kostenart "ST", object
 * Auftrag with number "A123".
 */
namespace TalriTia.Barcode;

public partial class TimeBarcode
{
    public BarcodeObject ObjectType { get; private set; }
    public string Kostenart { get; private set; }

    public string ObjectNr { get; private set; }

    public string MatNr { get; private set; }  //Material ID

    public BarcodeCommand Command { get; private set; }

    public string Text { get; private set; }

    public string Kostenstelle { get; private set; }

    /// <summary>
    /// Returns null when no extra, cost type or object was found; any "*" alone makes the result
    /// non-null, so callers may still need IsValidForPT2.
    /// </summary>
    public static TimeBarcode ParseBarcode(string input)
    {
        var tb = new TimeBarcode(input);
        tb.CheckValidity();

        var valid = false;
        if (tb.ParseCommand())
            return tb;

        if (tb.ParseExtraParameters())
            valid = true;

        if (tb.ParseKostenart())
            valid = true;

        if (tb.ParseObject())
            valid = true;

        if (valid)
            return tb;

        return null;
    }
    /// <summary>
    /// Runs before any parsing, so text containing "//" throws instead of returning null.
    /// </summary>
    private void CheckValidity()
    {
        if (_barcode.Contains("//"))
            throw new System.IO.InvalidDataException("Seems like an URL barcode");
    }

    private bool ParseKostenart()
    {
        // LastIndexOf keeps earlier slashes in the object part: "$P1/X/Y" gives Kostenart "Y" and
        // leaves "$P1/X".
        var index = _barcode.LastIndexOf(CodeKostenart);

        if (index == -1)
            return false;

        Kostenart = _barcode[(index + 1)..];

        _barcode = _barcode[..index];

        return true;
    }

    /// <summary>
    /// Because this runs before ParseKostenart, a "/" after the last "*" stays inside the extra
    /// value: "$A1*MX/ST" gives MatNr "X/ST" and no Kostenart.
    /// </summary>
    private bool ParseExtraParameters()
    {
        var index = _barcode.LastIndexOf(CodeSplitExtraParameters);

        var valid = false;

        // Segments are read right to left and each is checked against every prefix; a segment
        // matching none still makes the result true, and when a prefix repeats, the leftmost
        // segment wins because it is assigned last.
        while (index != -1)
        {
            valid = true;
            var substr = _barcode[(index + 1)..];

            ParseMaterial(substr);

            ParseFaktura(substr);

            ParseText(substr);

            ParseKostenstelle(substr);

            _barcode = _barcode[..index];

            index = _barcode.LastIndexOf(CodeSplitExtraParameters);
        }

        // Checked only after all segments are read, so a material and a text anywhere in the
        // barcode throw.
        if (Text is not null && MatNr is not null)
        {
            throw new System.IO.InvalidDataException("Material and Text shall not be used in the same barcode");
        }

        return valid;
    }
    /// <summary>
    /// Looks for a keyword anywhere in the text, in the order KOMMT, GEHT, PAUSE, ENDE; the first
    /// match wins, and a command makes ParseBarcode skip every other field.
    /// </summary>
    private bool ParseCommand()
    {
        if (_barcode.Contains(CodeKommen))
            Command = BarcodeCommand.Kommen;
        else if (_barcode.Contains(CodeGehen))
            Command = BarcodeCommand.Gehen;
        else if (_barcode.Contains(CodePause))
            Command = BarcodeCommand.Pause;
        else if (_barcode.Contains(CodeEnde))
            Command = BarcodeCommand.Ende;
        else
            Command = BarcodeCommand.None;
        return Command != BarcodeCommand.None;
    }
    private bool ParseObject()
    {
        // Needs a "$" and at least one more character; a lone "$" is not an object.
        if (!_barcode.StartsWith(CodeObject) || _barcode.Length < 2)
            return false;

        if (_barcode.StartsWith(CodeAdresse))
        {
            ObjectType = BarcodeObject.Adresse;
            // "$.42" yields Adresse with number "42", the prefix dropped.
            ObjectNr = _barcode[2..];
            return true;
        }
        // Only A and W are mapped; any other second character, digits included, means Projekt.
        ObjectType = _barcode[1] switch
        {
            'A' => BarcodeObject.Auftrag,
            'W' => BarcodeObject.Werkauftrag,
            _ => BarcodeObject.Projekt,
        };
        // The number keeps the type letter: "$W7" yields "W7", and "$5001" yields Projekt "5001".
        ObjectNr = _barcode[1..];

        return true;
    }

    private void ParseMaterial(string input)
    {
        if (!input.StartsWith(CodeMaterial))
            return;

        MatNr = input[1..];
    }
    private void ParseFaktura(string input)
    {
        if (!input.StartsWith(CodeFaktura))
            return;
        // Faktura takes exactly one character after F: "F1" sets "1", while "F12" or a bare "F"
        // throws.
        if (input.Length != 2)
            throw new System.IO.InvalidDataException("Got Barcode with Faktura-Code not of length 1: " + _barcode);

        Faktura = input[1].ToString();
    }
    private void ParseText(string input)
    {
        if (!input.StartsWith(CodeText))
            return;

        Text = input[1..];
    }
    private void ParseKostenstelle(string input)
    {
        if (!input.StartsWith(CodeKostenstelle))
            return;

        Kostenstelle = input[1..];
    }
    public override string ToString()
    {
        return $"Barcode with Command {Command}, Obj: {ObjectType} with Nr {ObjectNr}, MAT {MatNr}, Faktura {Faktura}, Text {Text}, KA {Kostenart}, KS {Kostenstelle}";
    }

    /// <summary>
    /// Passes when the barcode has an object, a cost type or a command; a barcode with only extras
    /// like "*TAbc" survives ParseBarcode but fails here and is logged.
    /// </summary>
    public bool IsValidForPT2()
    {
        if (ObjectType == BarcodeObject.None && string.IsNullOrEmpty(Kostenart) && Command == BarcodeCommand.None)
        {
            TalriTia.Log.logger.Warn($"Scanned Barcode {this} is not OK for PT2");
            return false;
        }

        return true;
    }
}
