/*
 * Reads the package version from the AppxManifest.xml one folder above the worker's own folder,
 * taking the Version attribute of the first Identity element; a missing file or any failure yields
 * 0.0.0.0.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace rallezoPdfWorker;

public static class ApplicationVersion
{
    public static Version GetMsixPackageVersion()
    {
        Assembly entryAssembly = Assembly.GetExecutingAssembly();

        string path = entryAssembly.Location.Replace("\\rallezoPdfWorker\\rallezoPdfWorker.dll", "\\AppxManifest.xml");

        try
        {
            if (File.Exists(path))
            {
                var document = XDocument.Load(path);
                return new Version(document.Descendants().First(e => e.Name.LocalName == "Identity").Attributes().First(a => a.Name.LocalName == "Version").Value);
            }
        }
        catch (Exception)
        {
            // Swallow
        }

        return new Version(0, 0, 0, 0);
    }
}
