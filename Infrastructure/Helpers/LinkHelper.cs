using System.Diagnostics;

namespace rallezo.Infrastructure.Helpers;

/// <summary>
/// Opens web addresses and mailto links with the system's default handler.
/// </summary>
public static class LinkHelper
{
    /// <summary>
    /// Hands the link to the shell (xdg-open on Linux, open on macOS); false when it is blank or
    /// no handler could be started.
    /// </summary>
    public static bool TryOpenLink(string link)
    {
        if (string.IsNullOrWhiteSpace(link))
        {
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }
}
