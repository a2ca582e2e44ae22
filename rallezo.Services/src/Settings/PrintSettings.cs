/*
 * Keys for printing: single printer mode and its printer name, bumper horn printing, single first
 * page accordion, and saving to and preferring metadata. Reverse order has two separate keys, one
 * for files and one for copies, each stored on its own.
 */
namespace rallezo.Services.Settings
{
    public static class PrintSettings
    {
        public const string SinglePrinterMode = "PrintSettings.SinglePrinterMode";
        public const string SinglePrinterModePrinterName = "PrintSettings.SinglePrinterModePrinterName";
        public const string PrintBumperHorn = "PrintSettings.PrintBumperHorn";
        public const string SingleFirstPageAccordion = "PrintSettings.SingleFirstPageAccordion";
        public const string SaveToMetadataOnPrint = "PrintSettings.SaveToMetadataOnPrint";
        public const string PreferMetadata = "PrintSettings.PreferMetadata";  
        public const string PrintFilesInReverseOrder = "PrintSettings.PrintFilesInReverseOrder";
        public const string PrintCopiesInReverseOrder = "PrintSettings.PrintCopiesInReverseOrder";
    }
}
