/*
 * Reads, writes and edits a printer's DEVMODE through winspool and kernel32 interop, so settings
 * chosen in the driver's own dialog can be stored as bytes on a PrintTypeModel and later applied
 * to a PrinterSettings. OpenPrintSettingsAsync ties the parts together. It first writes a stored
 * DEVMODE into fresh settings when IsDevModeValid accepts it, then shows the driver dialog, then
 * reads the result back into the model unless the dialog was cancelled. Stored bytes are tied to a
 * printer name and to a driver version read through WMI, and a mismatch in either makes them
 * invalid. The methods take a DEVMODE handle from PrinterSettings.GetHdevmode, lock it to get a
 * pointer, and release it before returning.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using rallezo.Models;
using rallezo.Services.Printing.Models;
using System.Drawing.Printing;
using System.Management;
using System.Runtime.InteropServices;

namespace rallezo.Services.Windows.Printing;

public class WindowsPrintInteropService(ILogger<IWindowsPrintInteropService> logger) : IWindowsPrintInteropService
{
    private readonly ILogger<IWindowsPrintInteropService> _logger = logger;

    /// <summary>
    /// Handle of the desktop main window, used as the owner window for driver calls. It assumes a
    /// classic desktop lifetime with a main window and throws otherwise.
    /// </summary>
    public nint Handle => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)!.MainWindow!.TryGetPlatformHandle()!.Handle;

    /// <summary>
    /// With fMode 0 this returns the size in bytes of the printer's full DEVMODE, driver-private
    /// part included; with buffer and prompt flags it fills the output buffer from the dialog.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int DocumentProperties(nint hwnd,
        nint hPrinter,
        [MarshalAs(UnmanagedType.LPWStr)] string pDeviceNameg,
        nint pDevModeOutput,
        nint pDevModeInput,
        int fMode);


    [DllImport("kernel32.dll")]
    public static extern nint GlobalFree(nint handle);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalLock(nint handle);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalUnlock(nint handle);

    /// <summary>
    /// Captures the current DEVMODE of printerSettings into printTypeModel.DevMode, together with
    /// the printer name and installed driver version that IsDevModeValid later compares against.
    /// </summary>
    public void ReadDevmodeToByteArray(PrinterSettings printerSettings, PrintTypeModel printTypeModel)
    {
        nint hDevMode = IntPtr.Zero, pDevMode = IntPtr.Zero;
        var hwnd = Handle;

        try
        {
            hDevMode = printerSettings.GetHdevmode(printerSettings.DefaultPageSettings);
            pDevMode = GlobalLock(hDevMode);

            // Because this is the full buffer size and not just the public DEVMODE fields, the
            // copy below includes the driver's private bytes.
            var nDevModeSize = DocumentProperties(hwnd, IntPtr.Zero, printerSettings.PrinterName, IntPtr.Zero, pDevMode, default);

            if (nDevModeSize <= 0)
                throw new Exception("Cant get size of devmode structure");

            var buffer = new byte[nDevModeSize];
            // Copies exactly the reported size, one byte at a time, from the locked memory.
            for (var i = 0; i < nDevModeSize; i++)
            {
                buffer[i] = Marshal.ReadByte(pDevMode, i);
            }

            // GetDriverVersion throws ManagementException when WMI finds no printer or no version;
            // that is logged and rethrown like any other failure here.
            var driverVersion = GetDriverVersion(printerSettings.PrinterName);

            var devModeModel = new DevModeModel(
                printerSettings.PrinterName,
                driverVersion,
                buffer
            );

            printTypeModel.DevMode = devModeModel;

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error has occurred in method {method}", nameof(ReadDevmodeToByteArray));
            throw;
        }
        finally
        {
            // GetHdevmode hands back a new global copy that this method owns, so it is unlocked
            // and freed on every path.
            if (hDevMode != IntPtr.Zero)
            {
                GlobalUnlock(hDevMode);
                GlobalFree(hDevMode);
                hDevMode = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Overwrites the start of a fresh DEVMODE copy with devModeArray and applies it to both the
    /// printer settings and their default page settings. In OpenPrintSettingsAsync and in
    /// WindowsPrintService the bytes pass IsDevModeValid for this printer and driver before they
    /// reach this method.
    /// </summary>
    public void WriteDevmodeFromByteArray(PrinterSettings printerSettings, byte[] devModeArray)
    {
        nint hDevMode = IntPtr.Zero, pDevMode = IntPtr.Zero;

        try
        {
            hDevMode = printerSettings.GetHdevmode(printerSettings.DefaultPageSettings);
            pDevMode = GlobalLock(hDevMode);

            for (var i = 0; i < devModeArray.Length; i++)
            {
                Marshal.WriteByte(pDevMode, i, devModeArray[i]);
            }

            // Unlock the global handle before assigning it
            GlobalUnlock(hDevMode);

            // Assign the updated DEVMODE structure back to the printer settings
            printerSettings.SetHdevmode(hDevMode);
            printerSettings.DefaultPageSettings.SetHdevmode(hDevMode);

            GlobalFree(hDevMode);
            // Zeroing the handle after freeing keeps the finally block from unlocking and freeing
            // it a second time.
            hDevMode = IntPtr.Zero;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error has occurred in method {method}", nameof(WriteDevmodeFromByteArray));
            throw;
        }
        finally
        {
            if (hDevMode != IntPtr.Zero)
            {
                GlobalUnlock(hDevMode);
                GlobalFree(hDevMode);
                hDevMode = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Shows the driver's properties dialog seeded with the current DEVMODE and returns the
    /// dialog's result code. A result of 2 means the user cancelled, and printerSettings is then
    /// left unchanged.
    /// </summary>
    public int OpenPrinterPropertiesDialog(PrinterSettings printerSettings)
    {
        nint hDevModeCopy = IntPtr.Zero, hDevModeCopyReffed = IntPtr.Zero, hwnd = IntPtr.Zero;
        string printerName = printerSettings.PrinterName;

        int retCode = -1;
        try
        {
            hDevModeCopy = printerSettings.GetHdevmode(printerSettings.DefaultPageSettings);
            var pDevMode = GlobalLock(hDevModeCopy);

            // fMode 0 asks only for the required buffer size.
            var nDevModeSize = DocumentProperties(Handle, IntPtr.Zero, printerName, pDevMode, pDevMode, default);

            if (nDevModeSize < 0)
                throw new Exception("Cant get size of devmode structure");

            // Output buffer sized to the full DEVMODE, for the dialog to write the edited settings
            // into.
            hDevModeCopyReffed = Marshal.AllocHGlobal(nDevModeSize);
            // 2 | 8 | 4 combines DM_OUT_BUFFER, DM_IN_BUFFER and DM_IN_PROMPT: start from
            // pDevMode, show the dialog and write the result into the new buffer. The result is
            // IDOK (1) or IDCANCEL (2), or negative on failure.
            retCode = DocumentProperties(Handle, IntPtr.Zero, printerName, hDevModeCopyReffed, pDevMode, 2 | 8 | 4);

            if (retCode < 0)
            {
                throw new Exception($"Acquired a devmode, but the dialogue got stuck");
            }

            // On cancel the edited buffer is discarded and nothing is applied.
            if (retCode == 2)
            {
                GlobalUnlock(hDevModeCopy);
                if (hDevModeCopy != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hDevModeCopy);
                    hDevModeCopy = IntPtr.Zero;
                }
                if (hDevModeCopyReffed != IntPtr.Zero)
                {
                    GlobalFree(hDevModeCopyReffed);
                    hDevModeCopyReffed = IntPtr.Zero;
                }

                return retCode;
            }

            GlobalUnlock(hDevModeCopy);
            if (hDevModeCopy != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(hDevModeCopy);
                hDevModeCopy = IntPtr.Zero;
            }
            // On OK the edited DEVMODE is applied to both the printer settings and their default
            // page settings.
            if (hDevModeCopyReffed != IntPtr.Zero)
            {
                printerSettings.SetHdevmode(hDevModeCopyReffed);
                printerSettings.DefaultPageSettings.SetHdevmode(hDevModeCopyReffed);
                GlobalFree(hDevModeCopyReffed);
                hDevModeCopyReffed = IntPtr.Zero;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error has occurred in method {method}", nameof(OpenPrinterPropertiesDialog));
            throw;
        }
        finally
        {
            // Free allocated memory
            if (hDevModeCopy != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(hDevModeCopy);
            }

            if (hDevModeCopyReffed != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(hDevModeCopyReffed);
            }
        }

        return retCode;
    }

    /// <summary>
    /// Returns true only when the model has a non-empty byte array, its printer name equals the
    /// given name ordinally, and its stored driver version equals the installed one. For example,
    /// bytes saved for "P1" fail for "p1". A failed driver lookup is logged and counts as invalid
    /// instead of propagating.
    /// </summary>
    public bool IsDevModeValid(DevModeModel? devModeModel, string singlePrinterModePrinterName)
    {
        if (devModeModel is null)
            return false;

        if (devModeModel.DevModeArray is null || devModeModel.DevModeArray.Length == 0)
            return false;

        if (string.IsNullOrWhiteSpace(devModeModel.PrinterName) ||
            !string.Equals(devModeModel.PrinterName, singlePrinterModePrinterName, StringComparison.Ordinal))
            return false;

        try
        {
            string installedVersion = GetDriverVersion(singlePrinterModePrinterName);
            return !String.IsNullOrWhiteSpace(devModeModel.DriverVersion) &&
                String.Equals(devModeModel.DriverVersion, installedVersion, StringComparison.Ordinal);
        }
        catch (ManagementException ex)
        {
            _logger.LogWarning(ex, "Could not validate printer configuration for printer {PrinterName}", singlePrinterModePrinterName);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected error validating printer configuration for printer {PrinterName}", singlePrinterModePrinterName);
            return false;
        }
    }

    /// <summary>
    /// Same lookup as GetDriverVersion, but any exception yields null instead of being thrown.
    /// </summary>
    public string? TryGetDriverVersion(string printerName)
    {
        try
        {
            return GetDriverVersion(printerName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads DriverVersion from the WMI Win32_PrinterConfiguration entry with exactly this name. It
    /// throws ManagementException when there is no entry or no value.
    /// </summary>
    private string GetDriverVersion(string printerName)
    {
        // Backslashes and single quotes are escaped so the name stays one quoted WQL literal;
        // \\server\p becomes \\\\server\\p.
        printerName = printerName.Replace("\\", "\\\\").Replace("'", "\\'");

        // Exact name match, so only the configuration of this printer is used.
        string query = $"SELECT * from Win32_PrinterConfiguration WHERE Name = '{printerName}'";


        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
        using (ManagementObjectCollection printerConfiguration = searcher.Get())
        {
            // Only the first match is used.
            var printer = printerConfiguration.OfType<ManagementObject>().FirstOrDefault();

            if (printer is null)
                throw new ManagementException("Could not get the printer");

            var driverVersionproperty = printer.Properties.OfType<PropertyData>()
                .Where(property => property.Name == "DriverVersion")
                .FirstOrDefault();

            var driverVersion = driverVersionproperty?.Value.ToString();

            if (driverVersion is null)
                throw new ManagementException("Could not get the driver version");

            return driverVersion;
        }
    }

    /// <summary>
    /// A valid stored DEVMODE is applied first so the dialog opens with those settings; a missing
    /// or invalid one is skipped and the driver defaults are shown. Errors are wrapped in
    /// ServiceException with a key telling whether restoring or saving failed.
    /// </summary>
    public async Task OpenPrintSettingsAsync(PrintTypeModel printTypeModel)
    {
        PrinterSettings ps = new PrinterSettings();
        ps.PrinterName = printTypeModel.SelectedPrinter;

        if (IsDevModeValid(printTypeModel.DevMode, printTypeModel.SelectedPrinter))
        {
            try
            {
                WriteDevmodeFromByteArray(ps, printTypeModel.DevMode.DevModeArray);

                // Pushes the default page settings into a fresh DEVMODE copy and applies it back
                // so both objects agree; the copy is freed afterwards.
                nint ipDevMode = ps.GetHdevmode();
                try
                {
                    ps.DefaultPageSettings.CopyToHdevmode(ipDevMode);
                    ps.SetHdevmode(ipDevMode);
                }
                finally
                {
                    GlobalFree(ipDevMode);
                }
            }
            catch (Exception ex)
            {
                throw new ServiceException(ex, "AnErrorRecallingPrintSettings");
            }
        }

        try
        {
            int returnCode = OpenPrinterPropertiesDialog(ps);

            // 2 is the cancel result, so the model keeps its previous DevMode when the user
            // cancels.
            if (returnCode != 2)
            {
                ReadDevmodeToByteArray(ps, printTypeModel);
            }
        }
        catch (Exception ex)
        {
            throw new ServiceException(ex, "AnErrorCommittingPrintSettings");
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against the installed printer names. A blank name or any failure
    /// while enumerating gives false.
    /// </summary>
    public bool PrinterExists(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
            return false;

        try
        {
            return PrinterSettings.InstalledPrinters
                .Cast<string>()
                .Any(installedPrinter => string.Equals(installedPrinter, printerName, StringComparison.Ordinal));
        }
        catch
        {
            return false;
        }
    }
}
