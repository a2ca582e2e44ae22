/*
 * Builds the per-user folder layout under the application-data folder and the fixed file names
 * inside it. Every folder getter creates its directory on each read, so reading a file path such
 * as Database also creates the folders above it. The file itself is never created here.
 * ContentFolder is the one read-only path: it points at bundled content instead.
 */
using System;
using System.IO;

namespace rallezo;

public static class Paths
{
    /// <summary>
    /// On macOS the executable sits two levels below the bundle's Contents folder. For
    /// /A.app/Contents/MacOS/rallezo, two GetDirectoryName calls give /A.app/Contents, and the
    /// result is /A.app/Contents/Resources. On other systems, content sits beside the binaries.
    /// </summary>
    public static string ContentFolder => OperatingSystem.IsMacOS()
        ? Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Environment.ProcessPath) ??
                                             throw new InvalidOperationException("Cannot determine the executable directory.")) ??
                       throw new InvalidOperationException("Cannot determine the application content directory."),"Resources")
        : AppContext.BaseDirectory;

    public static string ApplicationFolder
    {
        get
        {
            // Every folder below is rooted here, so changing this moves the database, logs,
            // licence files and cache together.
            var path = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rallezo");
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
    /// Only a path; this property does not write the file.
    /// </summary>
    public static string BlankPage => Path.Join(TempFolder,"blank-page.pdf");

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
    /// Directory.CreateDirectory also creates missing parents, so a nested folder can be ensured
    /// before its parent exists.
    /// </summary>
    private static void EnsureDirectoryExists(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }
}
