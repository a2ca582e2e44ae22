/*
 * Stands in for AppKit's NSPrinter. The installed printers are the names in the RALLEZO_PRINTERS
 * setting (separated by ';', the first is the default); without it there is one printer, "Spool
 * Printer". Each printer spools its jobs as PDF files into its own folder under the RALLEZO_PRINT_SPOOL
 * setting, by default the PrintSpool folder in the app's data folder.
 */
namespace AppKit;

public class NSPrinter : Foundation.NSObject
{
    private const string DefaultPrinterName = "Spool Printer";

    internal NSPrinter(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public static string[] PrinterNames
    {
        get
        {
            string[] names = (Environment.GetEnvironmentVariable("RALLEZO_PRINTERS") ?? string.Empty)
                .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            return names.Length > 0 ? names : [DefaultPrinterName];
        }
    }

    public static NSPrinter? PrinterWithName(string name) =>
        PrinterNames.Contains(name, StringComparer.Ordinal) ? new NSPrinter(name) : null;

    internal string SpoolFolder
    {
        get
        {
            string root = Environment.GetEnvironmentVariable("RALLEZO_PRINT_SPOOL") is { Length: > 0 } setting
                ? setting
                : Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rallezo", "PrintSpool");

            return Path.Join(root, SafeFileName(Name));
        }
    }

    internal static string SafeFileName(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
