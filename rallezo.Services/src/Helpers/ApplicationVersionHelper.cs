/*
 * Reads the running program's version and writes it in the forms the app shows: full, three-part
 * and two-part.
 */
using System.Reflection;

namespace rallezo.Services.Helpers;

/// <summary>
/// The version of the running program, taken from its entry assembly
/// </summary>
public static class ApplicationVersionHelper
{
    /// <summary>
    /// The entry assembly's version, or 0.0.0.0 when there is none.
    /// </summary>
    public static Version GetVersionNumber() =>
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// Major, minor and build, e.g. "3.2.1".
    /// </summary>
    public static string GetFormattedVersionNumber() => GetVersionNumber().ToString(3);

    /// <summary>
    /// Major and minor, e.g. "3.2"; no version gives "0.0".
    /// </summary>
    public static string GetShortVersionNumber(Version? version) =>
        version is null ? "0.0" : version.ToString(2);
}
