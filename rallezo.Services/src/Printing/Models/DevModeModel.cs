/*
 * Holds a printer name, a driver version and a raw byte array as a ReactiveUI object, so bound
 * views are notified when any of the three is replaced.
 */
using ReactiveUI;

namespace rallezo.Services.Printing.Models;

public class DevModeModel : ReactiveObject
{
    /// <summary>
    /// Assigns the backing fields directly, so construction raises no change notifications.
    /// </summary>
    public DevModeModel(string printerName, string driverVersion, byte[] devModeArray)
    {
        _printerName = printerName;
        _driverVersion = driverVersion;
        _devModeArray = devModeArray;
    }

    /// <summary>
    /// Built on each read from the two fields; printer name "X" with version "2" gives "X 2".
    /// </summary>
    public string DevModeName
    {
        get { return $"{PrinterName} {DriverVersion}"; }
    }

    private string _printerName;

    public string PrinterName
    {
        get { return _printerName; }
        set { this.RaiseAndSetIfChanged(ref _printerName, value); }
    }

    private byte[] _devModeArray;

    /// <summary>
    /// Arrays compare by reference here, so assigning a new array raises a notification, while
    /// changing bytes inside the current array does not.
    /// </summary>
    public byte[] DevModeArray
    {
        get { return _devModeArray; }
        set { this.RaiseAndSetIfChanged(ref _devModeArray, value); }
    }


    private string _driverVersion;

    public string DriverVersion
    {
        get { return _driverVersion; }
        set { this.RaiseAndSetIfChanged(ref _driverVersion, value); }
    }
}
