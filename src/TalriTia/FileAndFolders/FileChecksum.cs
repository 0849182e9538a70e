/*
 * Computes a file's MD5 digest as a hex string and compares it with an expected digest.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TalriTia.FileAndFolders;

public static class FileChecksum
{
    public static string CalculateMd5(string filePath)
    {
        using MD5 md5 = MD5.Create();
        using FileStream stream = File.OpenRead(filePath);
        byte[] hashBytes = md5.ComputeHash(stream);

        // The 16 hash bytes become 32 lowercase hex characters once the dashes are removed.
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
    }

    public static bool CheckMd5(string filePath, string expectedMd5)
    {
        string actualMd5 = CalculateMd5(filePath);
        // The comparison ignores case, so an uppercase expected digest also matches.
        return expectedMd5.Equals(actualMd5, StringComparison.OrdinalIgnoreCase);
    }
}
