using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Semver;

namespace TalriTia.FileAndFolders;

/// <summary>
/// This class gives info about the executing assembly
/// </summary>
public static class AssemblyInformation
{
    /// <summary>
    /// ProcessName has no file extension, so ExePathWithName has none either.
    /// </summary>
    public static string ExeName =>
        Process.GetCurrentProcess()
            .ProcessName;

    public static string ExePath =>
        AppDomain.CurrentDomain.BaseDirectory;

    public static string ExePathWithName =>
        Path.Combine(ExePath, ExeName);

    /// <summary>
    /// Version of the executing assembly
    /// </summary>
    public static string Version => 
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() is { } version
            ? CleanVersion(version)
            : "unknown";

    /// <summary>
    /// Version of the entry assembly (you should be able to call it from any executing assembly)
    /// </summary>
    public static string VersionEntryAssembly =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() is { } version
            ? CleanVersion(version)
            : "unknown";

    /// <summary>
    /// Returns the semver class for the executing assembly. If the version could not be parsed it returns 0.0.0
    /// </summary>
    public static SemVersion SemVersion => 
        SemVersion.TryParse(Version, SemVersionStyles.Any, out SemVersion version)
            ? version
            : SemVersion.Parse("0.0.0", SemVersionStyles.Any);

    /// <summary>
    /// Returns the parses version (as SemVersion class instance) for any given .net file
    /// </summary>
    /// <param name="pathToFile">Path to the executable / .dll with the version information</param> 
    public static SemVersion GetVersionOfFile(string pathToFile)
    {
        // This stays null when the file is missing, and the version then falls back to 0.0.0.
        FileVersionInfo fileVersionInfo = null;

        try
        {
            // Only FileNotFoundException is caught; any other exception propagates.
            fileVersionInfo = FileVersionInfo.GetVersionInfo(pathToFile);
        }
        catch (FileNotFoundException)
        {
            Log.Info("GetVersionOfFile");
            Log.Warn($"Could not find file {pathToFile}. This is normal during an update");
        }
        
        // Parse is used here rather than TryParse, so a file version that SemVersionStyles.Any
        // rejects raises an exception.
        return SemVersion.Parse(CleanVersion(fileVersionInfo?.FileVersion ?? "0.0.0"), SemVersionStyles.Any);
    }

    /// <summary>
    /// Removes the 4th component from version information (as .0 is added by the compiler) 
    /// </summary>
    public static string CleanVersion(string version)
    {
        if (version.Count(x => x == '.') >= 3)
        {
            return version.Substring(0, version.LastIndexOf('.'));
        }
        
        return version;
    }
}
