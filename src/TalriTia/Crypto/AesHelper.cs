using System.Security.Cryptography;
using TalriTia.StringTools;

namespace TalriTia.Crypto;

/// <summary>
/// Every method here writes or expects the same layout: the IV in the clear, then the AES
/// ciphertext. Aes.Create defaults to CBC with PKCS7 padding, so the ciphertext is always a whole
/// number of 16-byte blocks and never empty. For example, 20 plaintext bytes pad to 32, plus a
/// 16-byte IV gives 48 bytes, which is 64 Base64 characters. Decrypting needs the same key, because
/// the IV travels with the data.
/// </summary>
public static class AesHelper
{
    /// <summary>
    /// Use this only when adding things to memory,
    /// For Async encryption with a file, use
    /// <see cref="EncryptAndSaveStreamAsync(string,System.IO.Stream,string)"/>
    /// </summary>
    public static async Task<string> EncryptToBase64Async(string password, string stringToEncrypt)
    {
        // The key from Hash.GetHash must be a length AES accepts (16, 24 or 32 bytes). Setting
        // aes.Key to any other length throws.
        var key = Hash.GetHash(password, 16);
        return await EncryptToBase64Async(key, stringToEncrypt);
    }

    public static async Task<byte[]> EncryptToByteArrayAsync(string password, string stringToEncrypt)
    {
        var key = Hash.GetHash(password, 16);
        return await EncryptToByteArrayAsync(key, stringToEncrypt);
    }

    /// <summary>
    /// Use this only when adding things to memory,
    /// For Async encryption with a file, use
    /// <see cref="EncryptAndSaveStreamAsync(string,System.IO.Stream,string)"/>
    /// </summary>
    private static async Task<string> EncryptToBase64Async(byte[] key, string stringToEncrypt)
    {
        var bytes = await EncryptToByteArrayAsync(key, stringToEncrypt);
        return Convert.ToBase64String(bytes);
    }

    private static async Task<byte[]> EncryptToByteArrayAsync(byte[] key, string stringToEncrypt)
    {
        // The StreamWriter writes UTF-8 by default. The decrypt methods read it back with a
        // StreamReader, which also defaults to UTF-8.
        using var memStream = new MemoryStream();
        using var aes = Aes.Create();
        aes.Key = key;

        var iv = aes.IV;
        // The IV goes in before the CryptoStream is created, so it stays unencrypted at the front
        // where the decrypt side reads it.
        await memStream.WriteAsync(iv);
        // This block must close before ToArray. Disposing the CryptoStream flushes the final
        // padded block, and without that the last block would be missing. It also closes
        // memStream, but MemoryStream.ToArray still works on a closed stream.
        await using (var encryptor = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            await using var encryptWriter = new StreamWriter(encryptor);
            await encryptWriter.WriteAsync(stringToEncrypt);
        }

        return memStream.ToArray();
    }

    /// <summary>
    /// Use this only when adding things to memory, 
    /// For encryption to a file, use
    /// <see cref="EncryptFileOnDisk(string,string)"/>
    /// Or <see cref="EncryptAndSaveStream(string,System.IO.Stream,string)"/>
    /// </summary>
    public static string EncryptToBase64(string password, string stringToEncrypt, byte[]? iv = null)
    {
        var key = Hash.GetHash(password, 16);
        return EncryptToBase64(key, stringToEncrypt, iv);
    }

    /// <summary>
    /// Use this only when adding things to memory, 
    /// For encryption to a file, use
    /// <see cref="EncryptFileOnDisk(string,string)"/>
    /// Or <see cref="EncryptAndSaveStream(string,System.IO.Stream,string)"/>
    /// </summary>
    public static string EncryptToBase64(byte[] key, string stringToEncrypt, byte[]? iv = null)
    {
        using var memStream = new MemoryStream();
        using var aes = Aes.Create();
        aes.Key = key;

        // A caller-supplied IV must be 16 bytes or setting aes.IV throws. With a given IV, the
        // same key and text always give the same output. Without one, Aes.Create supplies a random
        // IV, so every call differs.
        if (iv is not null)
            aes.IV = iv;
        else
            iv = aes.IV;

        memStream.Write(iv);
        using (var encryptor = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
        {
            using var encryptWriter = new StreamWriter(encryptor);
            encryptWriter.Write(stringToEncrypt);
        }

        return Convert.ToBase64String(memStream.ToArray());
    }

    /// <summary>
    /// Use this only when adding things to memory,
    /// For Async decryption with a file, use
    /// <see cref="DecryptAndSaveStreamAsync"/>
    /// </summary>
    public static async Task<string?> DecryptFromBase64Async(string password, string stringToDecrypt)
    {
        // Only CryptographicException becomes null; a wrong key usually shows up as a padding
        // failure. Malformed Base64 still throws FormatException from Convert.FromBase64String.
        var key = Hash.GetHash(password, 16);
        try
        {
            return await DecryptFromBase64Async(key, stringToDecrypt);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Use this only when adding things to memory,
    /// For Async decryption with a file, use
    /// <see cref="DecryptAndSaveStreamAsync"/>
    /// </summary>
    private static async Task<string> DecryptFromBase64Async(byte[] key, string stringToDecrypt)
    {
        using var memStream = new MemoryStream(Convert.FromBase64String(stringToDecrypt));
        using var aes = Aes.Create();
        // A new Aes instance reports a 16-byte IV, which is the length written in front by the
        // encrypt methods.
        var iv = new byte[aes.IV.Length];

        var numBytesToRead = aes.IV.Length;
        var numBytesRead = 0;
        while (numBytesToRead > 0)
        {
            var n = await memStream.ReadAsync(iv, numBytesRead, numBytesToRead);
            // At end of data the loop stops instead of throwing, and any unread IV bytes stay
            // zero.
            if (n == 0) break;

            numBytesRead += n;
            numBytesToRead -= n;
        }

        await using var cryptoStream = new CryptoStream(
            memStream,
            aes.CreateDecryptor(key, iv),
            CryptoStreamMode.Read);

        using var decryptReader = new StreamReader(cryptoStream);
        return await decryptReader.ReadToEndAsync();
    }

    /// <summary>
    /// Use this only when adding things to memory,
    /// For decryption to a file, use
    /// <see cref="DecryptFileOnDisk(string,string)"/>
    /// Or <see cref="DecryptAndSaveStream(string,System.IO.Stream,string)"/>
    /// </summary>
    public static string? DecryptFromBase64(string password, string stringToDecrypt)
    {
        var key = Hash.GetHash(password, 16);
        try
        {
            return DecryptFromBase64(key, stringToDecrypt);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Use this only when adding things to memory,
    /// For decryption to a file, use
    /// <see cref="DecryptFileOnDisk(string,string)"/>
    /// Or <see cref="DecryptAndSaveStream(string,System.IO.Stream,string)"/>
    /// </summary>
    private static string DecryptFromBase64(byte[] key, string stringToDecrypt)
    {
        // This is the synchronous twin of the async decrypt above. The layout and the failure
        // behaviour are the same.
        using var memStream = new MemoryStream(Convert.FromBase64String(stringToDecrypt));
        using var aes = Aes.Create();
        var iv = new byte[aes.IV.Length];

        var numBytesToRead = aes.IV.Length;
        var numBytesRead = 0;
        while (numBytesToRead > 0)
        {
            var n = memStream.Read(iv, numBytesRead, numBytesToRead);
            if (n == 0) break;

            numBytesRead += n;
            numBytesToRead -= n;
        }

        using var cryptoStream = new CryptoStream(
            memStream,
            aes.CreateDecryptor(key, iv),
            CryptoStreamMode.Read);

        using var decryptReader = new StreamReader(cryptoStream);
        return decryptReader.ReadToEnd();
    }

    /// <summary>
    /// Use this only for small files, larger files may load into memory
    /// and crash the program, use <see cref="EncryptAndSaveStreamAsync(string,System.IO.Stream,string)"/>
    /// Or <see cref="EncryptAndSaveStream(string,System.IO.Stream,string)"/> instead
    /// </summary>
    public static void EncryptFileOnDisk(string password, string filePath)
    {
        var key = Hash.GetHash(password, 16);
        EncryptFileOnDisk(key, filePath);
    }

    /// <summary>
    /// Use this only for small files, larger files may load into memory
    /// and crash the program, use <see cref="EncryptAndSaveStreamAsync(string,System.IO.Stream,string)"/>
    /// Or <see cref="EncryptAndSaveStream(string,System.IO.Stream,string)"/> instead
    /// </summary>
    private static void EncryptFileOnDisk(byte[] key, string filePath)
    {
        // The output goes to a temp file because filePath cannot be read and overwritten at the
        // same time.
        var tempFile = Path.GetTempFileName();

        using (var crypto = Aes.Create())
        using (var originalStream = File.OpenRead(filePath))
        using (var encryptedStream = File.Create(tempFile))
        {
            crypto.Key = key;

            //Write random data to the start
            //Randomizes the encrypted data
            //Avoid's deterministic cipher and clear text possibility
            var iv = crypto.IV;
            // The IV is written raw before the CryptoStream wraps the file. Everything after it is
            // ciphertext.
            encryptedStream.Write(iv, 0, iv.Length);

            // This using declaration ends before the outer streams close, so the final block is
            // flushed into encryptedStream before that file is closed.
            using var cryptoStream = new CryptoStream(
                encryptedStream,
                crypto.CreateEncryptor(),
                CryptoStreamMode.Write);
            originalStream.CopyTo(cryptoStream);
        }

        // The using block has already closed both files, which releases the locks. The original is
        // deleted first because File.Move fails if the destination exists.
        File.Delete(filePath);
        File.Move(tempFile, filePath);
    }

    public static void DecryptFileOnDisk(string password, string filePath)
    {
        var key = Hash.GetHash(password, 16);
        try
        {
            DecryptFileOnDisk(key, filePath);
        }
        catch (CryptographicException e)
        {
            // Any CryptographicException from decryption is reported as a password mismatch.
            throw new CryptographicException("passwords do not match");
        }
    }

    public static void DecryptFileOnDisk(byte[] key, string filePath)
    {
        var tempFile = Path.GetTempFileName();

        using (var crypto = Aes.Create())
        using (var encryptedStream = File.OpenRead(filePath))
        using (var decryptedStream = File.Create(tempFile))
        {
            crypto.Key = key;

            //Read Random Data from the start
            //This is the legnth of the AES Block Size
            var iv = new byte[crypto.BlockSize / 8];
            var remain = iv.Length;
            while (remain != 0)
            {
                var read = encryptedStream.Read(iv, iv.Length - remain, remain);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                remain -= read;
            }

            crypto.IV = iv;

            // In write mode the decryptor sits on the output side. The padding check runs when
            // this stream is disposed, so a wrong key throws at the end of the block, after the
            // output has been written.
            using var cryptoStream = new CryptoStream(
                decryptedStream,
                crypto.CreateDecryptor(),
                CryptoStreamMode.Write);
            encryptedStream.CopyTo(cryptoStream);
        }

        // The swap only runs if decryption completed without throwing.
        File.Delete(filePath);
        File.Move(tempFile, filePath);
    }

    public static async Task EncryptAndSaveStreamAsync(string password, Stream source, string encryptedFileDestinationPath)
    {
        var key = Hash.GetHash(password, 16);
        await EncryptAndSaveStreamAsync(key, encryptedFileDestinationPath, source);
    }

    private static async Task EncryptAndSaveStreamAsync(byte[] key, string encryptedFileDestinationPath, Stream source)
    {
        using var encryptedFile = File.Create(encryptedFileDestinationPath);
        using var aes = Aes.Create();

        aes.Key = key;

        var iv = aes.IV;
        // The destination is created or truncated by File.Create before anything is written.
        await encryptedFile.WriteAsync(iv, 0, iv.Length);

        await using var cryptoStream = new CryptoStream(
            encryptedFile,
            aes.CreateEncryptor(),
            CryptoStreamMode.Write);
        // Copying starts at the source's current position. The source stream is not disposed here.
        await source.CopyToAsync(cryptoStream);
    }

    public static void EncryptAndSaveStream(string password, Stream source, string encryptedFileDestinationPath)
    {
        var key = Hash.GetHash(password, 16);
        EncryptAndSaveStream(key, encryptedFileDestinationPath, source);
    }

    private static void EncryptAndSaveStream(byte[] key, string encryptedFileDestinationPath, Stream source)
    {
        // The parent directory is created first so File.Create does not fail on a missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(encryptedFileDestinationPath) ?? "");

        using var encryptedFile = File.Create(encryptedFileDestinationPath);
        using var aes = Aes.Create();

        aes.Key = key;

        var iv = aes.IV;
        encryptedFile.Write(iv, 0, iv.Length);

        // This is declared after encryptedFile, so it is disposed first. That flushes the final
        // block before the file closes.
        using var cryptoStream = new CryptoStream(
            encryptedFile,
            aes.CreateEncryptor(),
            CryptoStreamMode.Write);
        source.CopyTo(cryptoStream);
    }

    public static async Task<byte[]> LoadAndDecryptFileAsync(string password, string encryptedFileSourcePath)
    {
        var key = Hash.GetHash(password, 16);
        try
        {
            return await LoadAndDecryptFileAsync(key, encryptedFileSourcePath);
        }
        catch (CryptographicException e)
        {
            throw new CryptographicException("passwords do not match");
        }
    }

    private static async Task<byte[]> LoadAndDecryptFileAsync(byte[] key, string encryptedFileSourcePath)
    {
        using var cipher = Aes.Create();

        // Any read error or padding error surfaces as CryptographicException and is rewrapped by
        // the caller.
        await using var encryptedFile = File.OpenRead(encryptedFileSourcePath);
        using var memStream = new MemoryStream();

        //Read Random Data from the start
        //This is the legnth of the AES Block Size
        var iv = new byte[cipher.BlockSize / 8];
        var remain = iv.Length;
        while (remain != 0)
        {
            var read = await encryptedFile.ReadAsync(iv, iv.Length - remain, remain);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            remain -= read;
        }

        await using var cryptoStream = new CryptoStream(
            encryptedFile,
            cipher.CreateDecryptor(key, iv),
            CryptoStreamMode.Read);

        // ReSharper disable once MethodHasAsyncOverloadWithCancellation
        await cryptoStream.CopyToAsync(memStream);
        // The whole plaintext is held in memory, so memory use grows with the file size.
        return memStream.ToArray();
    }

    /// <summary>
    /// Use this only when adding things to memory, 
    /// For Async decryption with a file, use
    /// <see cref="DecryptAndSaveStreamAsync"/>
    /// </summary>
    public static byte[] LoadAndDecryptFile(string password, string encryptedFileSourcePath)
    {
        var key = Hash.GetHash(password, 16);
        try
        {
            return LoadAndDecryptFile(key, encryptedFileSourcePath);
        }
        catch (CryptographicException e)
        {
            throw new CryptographicException("passwords do not match");
        }
    }

    /// <summary>
    /// Use this only when adding things to memory, 
    /// For Async decryption with a file, use
    /// <see cref="DecryptAndSaveStreamAsync"/>
    /// </summary>
    private static byte[] LoadAndDecryptFile(byte[] key, string encryptedFileSourcePath)
    {
        using var cipher = Aes.Create();
        using var encryptedFile = File.OpenRead(encryptedFileSourcePath);
        using var memStream = new MemoryStream();

        //Read Random Data from the start
        //This is the legnth of the AES Block Size
        var iv = new byte[cipher.BlockSize / 8];
        var remain = iv.Length;
        while (remain != 0)
        {
            var read = encryptedFile.Read(iv, iv.Length - remain, remain);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            remain -= read;
        }

        // The CryptoStream must be disposed before ToArray so the final block is read and checked.
        // It also closes encryptedFile.
        using (var cryptoStream = new CryptoStream(
            encryptedFile,
            cipher.CreateDecryptor(key, iv),
            CryptoStreamMode.Read))
        {
            cryptoStream.CopyTo(memStream);
        }

        return memStream.ToArray();
    }

    /// <summary>
    /// Use this only when adding things to memory, 
    /// For Async encryption with a file, use
    /// <see cref="EncryptAndSaveStreamAsync(string,System.IO.Stream,string)"/>
    /// Or <see cref="EncryptAndSaveStream(string,System.IO.Stream,string)"/>
    /// </summary>
    public static byte[] LoadAndEncryptFile(string password, string pathToFile)
    {
        var key = Hash.GetHash(password, 16);
        return LoadAndEncryptFile(key, pathToFile);
    }

    /// <summary>
    /// Use this only when adding things to memory, 
    /// For Async encryption with a file, use
    /// <see cref="EncryptAndSaveStreamAsync(string,System.IO.Stream,string)"/>
    /// Or <see cref="EncryptAndSaveStream(string,System.IO.Stream,string)"/>
    /// </summary>
    private static byte[] LoadAndEncryptFile(byte[] key, string pathToFile)
    {
        using var aes = Aes.Create();
        using var encrypted = new MemoryStream();

        aes.Key = key;

        var iv = aes.IV;
        // The IV is written into the same MemoryStream ahead of the ciphertext.
        encrypted.Write(iv, 0, iv.Length);

        using (var cryptoStream = new CryptoStream(
            encrypted,
            aes.CreateEncryptor(),
            CryptoStreamMode.Write))
        using (var source = File.OpenRead(pathToFile))
        {
            source.CopyTo(cryptoStream);
        }

        return encrypted.ToArray();
    }

    /// <summary>
    /// Use this only when adding things to memory, 
    /// For Async encryption with a file, use
    /// <see cref="EncryptAndSaveStreamAsync(string,System.IO.Stream,string)"/>
    /// Or <see cref="EncryptAndSaveStream(string,System.IO.Stream,string)"/>
    /// </summary>
    public static async Task<byte[]> LoadAndEncryptFileAsync(string password, string pathToFile)
    {
        var key = Hash.GetHash(password, 16);
        return await LoadAndEncryptFileAsync(key, pathToFile);
    }

    /// <summary>
    /// Use this only when adding things to memory, 
    /// For Async encryption with a file, use
    /// <see cref="EncryptAndSaveStreamAsync(string,System.IO.Stream,string)"/>
    /// Or <see cref="EncryptAndSaveStream(string,System.IO.Stream,string)"/>
    /// </summary>
    private static async Task<byte[]> LoadAndEncryptFileAsync(byte[] key, string pathToFile)
    {
        using var aes = Aes.Create();
        using var encrypted = new MemoryStream();

        aes.Key = key;

        var iv = aes.IV;
        await encrypted.WriteAsync(iv, 0, iv.Length);

        // The CryptoStream is declared before source, so source is disposed first. The
        // CryptoStream is disposed after it, which writes the final block before ToArray.
        await using (var cryptoStream = new CryptoStream(
                     encrypted,
                     aes.CreateEncryptor(),
                     CryptoStreamMode.Write))
        await using (var source = File.OpenRead(pathToFile))
        {
            await source.CopyToAsync(cryptoStream);
        }

        return encrypted.ToArray();
    }

    public static async Task DecryptAndSaveStreamAsync(string password, Stream encryptedSource,
        string decryptedFileDestinationPath)
    {
        var key = Hash.GetHash(password, 16);
        try
        {
            await DecryptAndSaveStreamAsync(key, encryptedSource, decryptedFileDestinationPath);
        }
        catch (CryptographicException e)
        {
            throw new CryptographicException("passwords do not match");
        }
    }

    /// <summary>
    /// Use this function if you do not want to load the entire encrypted
    /// file into memory. Files such as databases could crash the app if
    /// loaded entirely into memory
    /// </summary>
    private static async Task DecryptAndSaveStreamAsync(byte[] key, Stream encryptedSource, string decryptedFileDestinationPath)
    {
        // The directory is created before File.Create, which fails if the folder does not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(decryptedFileDestinationPath) ?? "");

        using var cipher = Aes.Create();
        await using var fileStream = File.Create(decryptedFileDestinationPath);
        using var memStream = new MemoryStream();

        //Read Random Data from the start
        //This is the legnth of the AES Block Size
        var iv = new byte[cipher.BlockSize / 8];
        var remain = iv.Length;
        while (remain != 0)
        {
            // The IV is read from the caller's stream at its current position. The ciphertext must
            // follow it directly.
            var read = await encryptedSource.ReadAsync(iv, iv.Length - remain, remain);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            remain -= read;
        }

        // Disposing this CryptoStream also closes encryptedSource, so the caller's stream is
        // closed when the method returns.
        await using var cryptoStream = new CryptoStream(
            encryptedSource,
            cipher.CreateDecryptor(key, iv),
            CryptoStreamMode.Read);

        // ReSharper disable once MethodHasAsyncOverloadWithCancellation
        await cryptoStream.CopyToAsync(fileStream);
    }

    /// <summary>
    /// Use this function if you do not want to load the entire encrypted
    /// file into memory. Files such as databases could crash the app if
    /// loaded entirely into memory
    /// </summary>
    public static void DecryptAndSaveStream(string password, Stream encryptedSource, string decryptedFileDestinationPath)
    {
        var key = Hash.GetHash(password, 16);
        try
        {
            DecryptAndSaveStream(key, encryptedSource, decryptedFileDestinationPath);
        }
        catch (CryptographicException e)
        {
            throw new CryptographicException("passwords do not match");
        }
    }

    /// <summary>
    /// Use this function if you do not want to load the entire encrypted
    /// file into memory. Files such as databases could crash the app if
    /// loaded entirely into memory
    /// </summary>
    private static void DecryptAndSaveStream(byte[] key, Stream encryptedSource, string decryptedFileDestinationPath)
    {
        // This matches the async version, except it does not create the destination directory
        // first.
        using var cipher = Aes.Create();
        using var fileStream = File.Create(decryptedFileDestinationPath);
        using var memStream = new MemoryStream();

        //Read Random Data from the start
        //This is the legnth of the AES Block Size
        var iv = new byte[cipher.BlockSize / 8];
        var remain = iv.Length;
        while (remain != 0)
        {
            var read = encryptedSource.Read(iv, iv.Length - remain, remain);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }

            remain -= read;
        }

        using var cryptoStream = new CryptoStream(
            encryptedSource,
            cipher.CreateDecryptor(key, iv),
            CryptoStreamMode.Read);
        // The ciphertext is streamed straight to the file, so only a small buffer is held in
        // memory.
        cryptoStream.CopyTo(fileStream);
    }

    public static string GetCryptoCheckString(string password)
    {
        // Both the text and the IV are fixed here, so the result depends only on the password. The
        // same key always gives the same string.
        return EncryptToBase64(password, "JJsvrusELrxeT3E8mufBqnSuHHPDrs536T5CwTtIkfxWCbBfEcvDdncAipOVfrmCerbDvg81EhWycDd31UlBnadHULOSe5xZ54uVB1OCYB5jscDEU6QHukuRG2lFHPKA",
            [8, 100, 78, 54, 1, 54, 200, 255, 98, 154, 12, 222, 45, 78, 4, 78]);
    }
    
    
    /// <summary>
    /// Unlike the other public methods, this one takes the source before the password. It does not
    /// catch exceptions.
    /// </summary>
    public static async Task<byte[]> EncryptStreamToByteArray(Stream source, string password)
    {
        using var encryptedStream = new MemoryStream();
        using var aes = Aes.Create();
        var key = Hash.GetHash(password, 16);

        aes.Key = key;

        var iv = aes.IV;
        await encryptedStream.WriteAsync(iv, 0, iv.Length);

        // This block closes before ToArray so the final padded block is in the array. It also
        // closes encryptedStream.
        await using (var cryptoStream = new CryptoStream(
                         encryptedStream,
                         aes.CreateEncryptor(),
                         CryptoStreamMode.Write))
        {
            await source.CopyToAsync(cryptoStream);
        }
             
        return encryptedStream.ToArray();
        
    }
}
