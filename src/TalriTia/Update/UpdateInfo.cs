namespace TalriTia.Update;

/// <summary>What the app tells the update server about itself.</summary>
public class UpdateInfo
{
    public int ProId { get; set; }
    public string CurrentVersion { get; set; } = "";
    public string Param0 { get; set; } = "";
    public int AutoUpdateSelector { get; set; }
}

/// <summary>The newest version the update server offers.</summary>
public class VersionCloud
{
    public AutoUpdateOption Ver_Autoupdate { get; set; }
    public string Ver_Name { get; set; } = "";
}
