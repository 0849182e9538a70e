using NLog;

namespace TalriTia;

/// <summary>The app's one logger (NLog) with the short static forms its callers use.</summary>
public static class Log
{
    public static readonly Logger logger = LogManager.GetLogger("PocketTime");

    public static void Trace(object message) => logger.Trace(message);
    public static void Debug(object message) => logger.Debug(message);
    public static void Info(object message) => logger.Info(message);
    public static void Warn(object message) => logger.Warn(message);
    public static void Error(object message) => logger.Error(message);
    public static void Error(Exception ex) => logger.Error(ex);

    /// <summary>Logs an error when the asserted condition does not hold.</summary>
    public static void AssertAndError(bool condition, string message)
    {
        if (!condition)
            logger.Error("Assert failed: " + message);
    }

    /// <summary>Logs a warning when the asserted condition does not hold.</summary>
    public static void AssertAndWarn(bool condition, string message)
    {
        if (!condition)
            logger.Warn("Assert failed: " + message);
    }
}
