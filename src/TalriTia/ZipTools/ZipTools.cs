/*
 * Zips a folder into one file and unpacks such a file, both through ZipFile.
 */
using System.IO.Compression;

namespace TalriTia.ZipTools;

public static class ZipTools
{
    public static void ZipDirectory(string directory, string zipFile, bool overwrite)
    {
        // CreateFromDirectory throws when zipFile already exists, so overwrite deletes it first.
        if (overwrite && File.Exists(zipFile))
            File.Delete(zipFile);
        ZipFile.CreateFromDirectory(directory, zipFile);
    }

    public static void ExtractZipFileToDirectory(string zipFile, string directory, bool overwrite) =>
        ZipFile.ExtractToDirectory(zipFile, directory, overwrite);
}
