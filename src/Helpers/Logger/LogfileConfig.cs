namespace PocketTime.Helpers.Logger
{
    /// <summary>Where the log files of <see cref="FileTarget"/> are.</summary>
    public class LogfileConfig
    {
        public string LogFilePath { get; set; } = "";
    }
}
