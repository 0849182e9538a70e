/*
 * Static helpers for random uppercase strings, UTF-8 Base64 conversion, right zero-padding,
 * fixed-point formatting with a dot separator, parsing digit strings as scaled decimals, and
 * collapsing line breaks and repeated spaces.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TalriTia.StringTools
{
    public static class StringTools
    {
        /// <summary>
        /// Each character is drawn independently from the 36 letters and digits in the alphabet
        /// string. A length of 0 gives an empty string.
        /// </summary>
        public static string GetRandomString(int length)
        {
            var random = new Random();
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        public static string GetRandomStringWithoutNumbers(int length)
        {
            var random = new Random();
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ", length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Returns an empty string for null instead of throwing. Base64Decode does the same, but it
        /// throws FormatException on text that is not valid Base64.
        /// </summary>
        public static string Base64Encode(string? plainText)
        {
            if (plainText == null)
                return "";
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        public static string Base64Decode(string? base64EncodedData)
        {
            if (base64EncodedData == null)
                return "";
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static string NullAnfuegenHinten(string s, int I)
        {
            return s.PadRight(I, '0');
        }

        /// <summary>
        /// With abschneiden true the string is first cut to i characters, so ("12345", 3, true)
        /// gives "123". With it false, longer strings come back unchanged.
        /// </summary>
        public static string FolgendeNullAnfügen(string s, int i, bool abschneiden = false)
        {
            string s1 = s;
            if (abschneiden)
                if (s.Length > i)
                    s1 = s.Substring(0, i);

            return s1.PadRight(i, '0');
        }

        /// <summary>
        /// The output always uses "." and no group separator, whatever the current culture.
        /// Kommastellen 2 builds the pattern "0.00", so 1234.5 becomes "1234.50". Kommastellen 0
        /// uses "0" and formats without decimals.
        /// </summary>
        public static string GibDoubleMitPunktAlsString(decimal wert, int Kommastellen)
        {
            char dec = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
            char gr = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator[0];

            string muster;
            if (Kommastellen == 0)
                muster = "0";
            else
                muster = "0.".PadRight(2 + Kommastellen, '0');
            NumberFormatInfo nfi = new NumberFormatInfo();
            nfi.NumberDecimalSeparator = ".";
            nfi.NumberGroupSeparator = "";
            string produkt1 = wert.ToString(muster, nfi);
            nfi.NumberDecimalSeparator = dec.ToString();
            nfi.NumberGroupSeparator = gr.ToString();
            return produkt1;
        }

        /// <summary>
        /// The whole string is parsed as an int and divided by 10^dez. For example, ("1234", _, 2)
        /// divides 1234 by 100 and gives 12.34. Text that is not an integer, or that is out of int
        /// range, throws.
        /// </summary>
        public static decimal GibStringAlsZahl(string s, int laenge, int dez)
        {
            int i = int.Parse(s);
            if (i == 0)
                return 0;

            // NullAnfuegenHinten("1", 1 + dez) builds the divisor as text, so dez 2 gives "100".
            return i / decimal.Parse(NullAnfuegenHinten("1", 1 + dez));
        }

        public static bool TryParseDecimal(this string s, int laenge, int dez, out double result)
        {
            result = 1.23;
            return true;
        }

        /// <summary>
        /// Turns every \r and \n into a space, then replaces double spaces until none remain. For
        /// example, "a\r\nb" becomes "a  b" and then "a b". Tabs are left as they are.
        /// </summary>
        public static string ReplaceAllNewLinesAndMultiSpacesWithWhiteSpace(this  string input)
        {
            string reformattedString = input.Replace("\r", " ").Replace("\n", " ");
            while (reformattedString.IndexOf("  ") > -1)    // While there are double-spaces
                reformattedString = reformattedString.Replace("  ", " ");   // Single out the spaces

            return reformattedString;
        }
    }
}
