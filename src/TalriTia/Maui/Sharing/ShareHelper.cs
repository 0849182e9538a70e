namespace TalriTia.Maui.Sharing;

public static class ShareHelper
{
    /// <summary>Offers a file to the other apps of the device.</summary>
    public static Task ShareFile(string title, string path) =>
        Share.Default.RequestAsync(new ShareFileRequest { Title = title, File = new ShareFile(path) });
}
