/*
 * Holds a printer name, a driver version and a raw byte array as observable properties, so bound
 * views are told when any of the three is replaced. DevModeName joins the first two for display.
 */
using ReactiveUI;
using System.Diagnostics.CodeAnalysis;

namespace rallezo.Services.Printing.Models
{
    public class DevModeModel: ReactiveObject
    {
        private string _printerName;
        private byte[] _devModeArray;
        private string _driverVersion;

        public DevModeModel(string printerName, string driverVersion, byte[] devModeArray)
        {
            _printerName = printerName;
            _driverVersion = driverVersion;
            _devModeArray = devModeArray;
        }

        /// <summary>
        /// Built on each read, so "A" and "1.0" give "A 1.0"; setting either part raises no change
        /// notice for this property.
        /// </summary>
        public string DevModeName { get => PrinterName + " " + DriverVersion; }

        public string PrinterName
        {
            get { return _printerName; }
            set => this.RaiseAndSetIfChanged(ref _printerName, value);
        }

        public byte[] DevModeArray
        {
            get { return _devModeArray; }
            // Change detection compares the array reference, so editing bytes inside the same
            // array raises no notice.
            set => this.RaiseAndSetIfChanged(ref _devModeArray, value);
        }

        public string DriverVersion
        {
            get { return _driverVersion; }
            set => this.RaiseAndSetIfChanged(ref _driverVersion, value);
        }
    }
}
