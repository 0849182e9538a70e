/*
 * Builds a barcode from characters typed in quick succession: one arriving within the interval of
 * the previous extends the current run, a slower one starts a new run, and the final character
 * passes a long enough run to the callback.
 */
using System.Text;

namespace TalriTia.Barcode;

public class BarcodeFromKeyboardInput
{
    private readonly StringBuilder _barcodeSB;

    private DateTime _lastCharacterInput;

    private bool _isValid;

    private readonly TimeSpan _interval;
    private readonly int _minLength;

    private readonly char? _finalChar;
    private readonly Action<string>? _onBarcodeComplete;

    public BarcodeFromKeyboardInput(TimeSpan interval, int minLength, char? finalChar = null, Action<String>? onBarcodeComplete = null)
    {
        _interval = interval;
        _minLength = minLength;
        _finalChar = finalChar;
        _onBarcodeComplete = onBarcodeComplete;
        _barcodeSB = new StringBuilder();
        _lastCharacterInput = DateTime.MinValue;
    }

    public bool IgnoreEnter { get; set; }
    
    public string Barcode => _barcodeSB.ToString();

    public bool IsValidBarcode => _isValid && Barcode.Length >= _minLength;

    public void SetNewChar(char newChar)
    {
        // The first character, while the stamp is still MinValue, or any slow one discards the
        // buffer and begins a new run with itself.
        if (_lastCharacterInput > DateTime.UtcNow - _interval)
        {
            _isValid = true;

            // Never matches when no final character was given; the final character is neither
            // appended nor timestamped.
            if(newChar == _finalChar)
            {
                if (IsValidBarcode)
                    _onBarcodeComplete?.Invoke(Barcode);
                _barcodeSB.Clear();
                return;
            }
        }
        else
        {
            _barcodeSB.Clear();
            _isValid = false;
        }

        _lastCharacterInput = DateTime.UtcNow;
        _barcodeSB.Append(newChar);

    }
}
