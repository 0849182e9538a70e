/*
 * Wraps NLog info logging and a single-zip backup of PocketTime.log, both gated on the
 * LogfileConfig given to Init. Until Init runs, WriteInfo and BackupLogfile do nothing.
 */
using NLog;
using System.IO.Compression;

namespace PocketTime.Helpers.Logger
{
    public class FileTarget
    {
        private LogfileConfig? _myLogfileConfig;

        public void Init(LogfileConfig myLogfileConfig)
        {
            _myLogfileConfig = myLogfileConfig;
        }


        public void WriteInfo(string message)
        {
            // The config only gates logging; NLog's own configuration decides where this class
            // logger writes.
            if (_myLogfileConfig!=null)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger.Info(message);
            }
        }

        public string GetLogfileTableContentCsv()
        {
            var content = string.Empty;

            return content;
        }

        public void BackupLogfile()
        {
            // Only back up PocketTime.log when it is not empty
            if (_myLogfileConfig != null)
            {
                // LogFilePath is joined to the file name directly, so it must end with a directory
                // separator.
                if (File.Exists(_myLogfileConfig.LogFilePath + "PocketTime.log"))
                {
                    // The old backup is deleted once the log exists, even if the log then proves
                    // empty and no new zip is written.
                    if (Path.Exists(_myLogfileConfig.LogFilePath + "PocketTime.log.bak.zip"))
                    {
                        File.Delete(_myLogfileConfig.LogFilePath + "PocketTime.log.bak.zip");
                    }

                    using (var logfilePresent = File.OpenRead(_myLogfileConfig.LogFilePath + "PocketTime.log"))
                    {
                        if (logfilePresent != null && logfilePresent.Length > 0)
                        {
                            // Releases the read handle before the log is zipped and deleted;
                            // disposing again in using is harmless.
                            logfilePresent.Dispose();

                            using (ZipArchive archive = ZipFile.Open(_myLogfileConfig.LogFilePath + "PocketTime.log.bak.zip", ZipArchiveMode.Create))
                            {
                                archive.CreateEntryFromFile(_myLogfileConfig.LogFilePath + "PocketTime.log", "PocketTime.log");
                            }

                            // Delete local
                            File.Delete(_myLogfileConfig.LogFilePath + "PocketTime.log");
                        }
                    }
                }
            }
        }
    }
}
