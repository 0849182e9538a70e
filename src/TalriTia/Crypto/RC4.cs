/*
 * Encrypt XORs each UTF-8 byte with the high byte of a running state and writes uppercase hex;
 * Decrypt parses that hex with ParseHex and undoes the XOR. The state advances from each cipher
 * byte, so text round-trips only when both calls get the same key array or both get null.
 */
using System.Text;

namespace TalriTia.Crypto;

public static class RC4
{
    public static string? Encrypt(string data, int[]? keys = null)
    {
        if (data == null)
            return null;
        // Keys are read as multiplier, increment and starting state; a non-null array needs at
        // least three entries.
        int c1 = keys == null ? 94570 : keys[0];
        int c2 = keys == null ? 12586 : keys[1];
        int key = keys == null ? 37343 : keys[2];
        var rawData = Encoding.UTF8.GetBytes(data);
        var buffer = new byte[rawData.Length];
        var state = key;
        for (var index = 0; index < rawData.Length; ++index)
        {
            // Takes bits 8 to 15 of the state; with the default start 37343 (0x91DF) the first
            // mask byte is 0x91.
            byte cipher = (byte) (state >> 8);
            buffer[index] = (byte) (rawData[index] ^ cipher);
            // Feeding in the cipher byte rather than the plain byte lets Decrypt rebuild the same
            // state from the ciphertext.
            state = (buffer[index] + state) * c1 + c2;
        }

        var stringBuilder = new StringBuilder();
        for (var index = 0; index < rawData.Length; ++index)
            stringBuilder.Append(buffer[index].ToString("X2"));
        return stringBuilder.ToString();
    }

    public static string? Decrypt(this string data, int[]? keys = null)
    {
        if (data == null)
            return null;
        int c1 = keys == null ? 94570 : keys[0];
        int c2 = keys == null ? 12586 : keys[1];
        int key = keys == null ? 37343 : keys[2];
        var buffer = ParseHex(data);
        var state = key;
        for (var index = 0; index < buffer.Length; ++index)
        {
            // Kept before the overwrite because the state must advance from the cipher byte, as in
            // Encrypt.
            var encrypted = buffer[index];
            byte cipher = (byte) (state >> 8);
            buffer[index] = (byte) (buffer[index] ^ cipher);
            state = (encrypted + state) * c1 + c2;
        }

        return Encoding.UTF8.GetString(buffer);
    }

    public static byte[] ParseHex(string hex)
    {
        var startIndex = !hex.StartsWith("0x") ? 0 : 2;
        // Checked on the whole string, which has the same parity as the digits because the prefix
        // is two characters; "0x1F" gives one byte.
        if (hex.Length % 2 != 0)
            throw new ArgumentException("Invalid length: " + hex.Length);
        var bytes = new byte[(hex.Length - startIndex) / 2];
        for (var index = 0; index < bytes.Length; ++index)
        {
            bytes[index] = (byte) (ParseNybble(hex[startIndex]) << 4 |
                                   ParseNybble(hex[startIndex + 1]));
            startIndex += 2;
        }

        return bytes;
    }

    private static int ParseNybble(char c)
    {
        switch (c)
        {
            case '0':
            case '1':
            case '2':
            case '3':
            case '4':
            case '5':
            case '6':
            case '7':
            case '8':
            case '9':
                return c - 48;
            case 'A':
            case 'B':
            case 'C':
            case 'D':
            case 'E':
            case 'F':
                return c - 65 + 10;
            case 'a':
            case 'b':
            case 'c':
            case 'd':
            case 'e':
            case 'f':
                return c - 97 + 10;
            default:
                throw new ArgumentException("Invalid hex digit: " + c);
        }
    }

    public static string? GetCryptoCheckString(int key1)
    {
        return Encrypt("JJsvrumBOenfE3U6durZghEoQEXKnl396R4MyBuScciXQaZvEmsUmxqRntARhafMlkmAnr95KyHfwWl61HwYiffOPWHSg0sM74aYB3CSDY9cnnAEC0LDwpxCD7eHXHKK",
            [key1, 0, 0]);
    }
}
