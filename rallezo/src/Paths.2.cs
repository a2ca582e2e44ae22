/*
 * Builds the application's per-user folder layout under the roaming application-data folder and
 * hands out file paths inside it. Each folder property recomputes its path and creates the
 * directory on every read. File paths are built from those folder properties, so reading a file
 * path makes sure its parent folder exists, but the file itself is never created here. Subfolders
 * read ApplicationFolder first, so the root always exists before a child is created.
 */
using System;
using System.IO;
using System.Linq;

namespace rallezo;

public static class Paths
{
    public static string ApplicationFolder
    {
        get
        {
            string path = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rallezo");
            EnsureDirectoryExists(path);
            return path;
        }
    }

    public static string DatabaseFolder
    {
        get
        {
            var path = Path.Join(ApplicationFolder, "Databases");
            EnsureDirectoryExists(path);
            return path;
        }
    }

    public static string TempFolder
    {
        get
        {
            var path = Path.Join(ApplicationFolder, "Temp");
            EnsureDirectoryExists(path);
            return path;
        }
    }

    /// <summary>
    /// Only the path is produced; whatever writes blank-page.pdf must create the file itself.
    /// </summary>
    public static string BlankPage => Path.Join(TempFolder, "blank-page.pdf");

    public static string Database => Path.Join(DatabaseFolder, "data.db");

    public static string LogsFolder
    {
        get
        {
            var path = Path.Join(ApplicationFolder, "Logs");
            EnsureDirectoryExists(path);
            return path;
        }
    }

    public static string CrashLog => Path.Join(LogsFolder, "crash-log.txt");

    /// <summary>
    /// With a fixed relative file name, Path.Combine gives the same result as the Path.Join used
    /// elsewhere.
    /// </summary>
    public static string Logs => Path.Combine(LogsFolder, "logs.txt");

    public static string PrintDiagnosticsLogs => Path.Combine(LogsFolder, "print-diagnostics.jsonl");

    public static string LicenseFolder
    {
        get
        {
            var path = Path.Join(ApplicationFolder, "License");
            EnsureDirectoryExists(path);
            return path;
        }
    }

    public static string WindowsLicenseFile => Path.Join(LicenseFolder, "license.dat");

    public static string WindowsLicenseJwksFile => Path.Join(LicenseFolder, "license_jwks.dat");

    public static string MacLicenseJwksFile => Path.Join(LicenseFolder, "license_jwks.json");

    public static string WindowsLicenseDeviceIdFile => Path.Join(LicenseFolder, "license_device_id.dat");

    public static string CacheFolder
    {
        get
        {
            var path = Path.Join(ApplicationFolder, "Cache");
            EnsureDirectoryExists(path);
            return path;
        }
    }

    /// <summary>
    /// Directory.CreateDirectory also creates missing parents and does nothing for an existing
    /// folder, so the Exists check only skips the call. Errors such as denied access reach whoever
    /// read the property.
    /// </summary>
    private static void EnsureDirectoryExists(string path)
    {        
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }
}
