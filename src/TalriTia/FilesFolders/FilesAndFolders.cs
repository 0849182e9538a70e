namespace TalriTia.FilesFolders;

public static class FilesAndFolders
{
    /// <summary>Deletes a folder with everything in it; a missing folder is fine.</summary>
    public static void DeleteFolder(string path)
    {
        // The delete is recursive and removes all files and subfolders.
        if (Directory.Exists(path))
            Directory.Delete(path, true);
    }
}
