using System.Security.Cryptography;
using System.Text;

namespace TalriTia;

public static class Hash
{
    /// <summary>Key of <paramref name="length"/> bytes derived from a password (SHA-256 of its UTF-8 bytes).</summary>
    public static byte[] GetHash(string password, int length)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(password)).Take(length).ToArray();
    }

    /// <summary>Hash of a user password as stored in USR_UserPW: SHA-256 as upper-case hex,
    /// of the UTF-8 text when <paramref name="unicode"/> is set, else of its ASCII form.</summary>
    public static string GetHash(string password, bool unicode)
    {
        var encoding = unicode ? Encoding.UTF8 : Encoding.ASCII;
        return Convert.ToHexString(SHA256.HashData(encoding.GetBytes(password)));
    }
}
