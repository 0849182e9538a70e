/*
 * Checks the symmetric helpers the app depends on: AES text that round-trips with a random IV,
 * files encrypted for upload, a check string derived from the crypto key, and the RC4 hex form of
 * stored passwords. Each test works on plain values only, with no shared state.
 */
using TalriTia.Crypto;

namespace PocketTime.Tests.Foundation;

public class CryptoTests
{
    [Fact]
    public void Synced_data_encrypted_with_the_mandant_key_decrypts_only_with_it()
    {
        const string key = "demo" + "demo123";
        var encrypted = AesHelper.EncryptToBase64(key, "{\"ZER_Text\":\"Ä work\"}");

        Assert.Equal("{\"ZER_Text\":\"Ä work\"}", AesHelper.DecryptFromBase64(key, encrypted));
        Assert.NotEqual(encrypted, AesHelper.EncryptToBase64(key, "{\"ZER_Text\":\"Ä work\"}")); // random IV
        // A wrong key can either throw CryptographicException or yield other text; Safe turns the
        // throw into null, so NotEqual passes on both outcomes.
        Assert.NotEqual("{\"ZER_Text\":\"Ä work\"}", Safe(() => AesHelper.DecryptFromBase64("demo" + "wrong", encrypted)));
    }

    [Fact]
    public async Task Files_are_encrypted_for_upload_and_decrypt_with_the_same_key()
    {
        using var temp = new TempFolder();
        var path = temp.File("photo.jpg");
        // The 5000 bytes count from 0 to 255 and repeat, so the content fills several 16-byte AES
        // blocks and is not a whole multiple of the block size.
        var content = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        await File.WriteAllBytesAsync(path, content);

        var encrypted = await AesHelper.LoadAndEncryptFileAsync("pw", path);
        await File.WriteAllBytesAsync(path + ".enc", encrypted);

        Assert.Equal(content, AesHelper.LoadAndDecryptFile("pw", path + ".enc"));
    }

    [Fact]
    public void Crypto_check_string_depends_only_on_the_crypto_key()
    {
        Assert.Equal(AesHelper.GetCryptoCheckString("demo123"), AesHelper.GetCryptoCheckString("demo123"));
        Assert.NotEqual(AesHelper.GetCryptoCheckString("demo123"), AesHelper.GetCryptoCheckString("demo124"));
    }

    [Fact]
    public void Stored_mandant_password_is_RC4_hex_and_decrypts_back()
    {
        // A fixed expected hex string pins both the cipher key and the uppercase hex format.
        Assert.Equal("F5F5FC6A", RC4.Encrypt("demo"));
        // Non-ASCII text survives the round trip, so the text-to-bytes encoding is the same on
        // both sides.
        Assert.Equal("Pässwort 1", RC4.Decrypt(RC4.Encrypt("Pässwort 1")!));
    }

    static string? Safe(Func<string?> f)
    {
        // Only CryptographicException becomes null; any other exception still fails the test.
        try { return f(); } catch (System.Security.Cryptography.CryptographicException) { return null; }
    }
}
