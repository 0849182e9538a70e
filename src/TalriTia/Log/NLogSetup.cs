using NLog;
using NLog.Targets;

namespace TalriTia;

public static class NLogSetup
{
    /// <summary>Writes every log line of the app into <paramref name="fileName"/> in <paramref name="directory"/>.</summary>
    public static void ConfigureLoggingToFile(string fileName, string directory)
    {
        LogManager.Setup().LoadConfiguration(builder =>
            builder.ForLogger().FilterMinLevel(LogLevel.Trace).WriteTo(new FileTarget("file")
            {
                FileName = Path.Combine(directory, fileName),
                ArchiveAboveSize = 5_000_000,
                MaxArchiveFiles = 2
            }));
    }
}
