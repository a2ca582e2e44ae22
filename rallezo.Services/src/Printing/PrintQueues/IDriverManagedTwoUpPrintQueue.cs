namespace rallezo.Services.Printing.PrintQueues;

/// <summary>
/// The queue for two pages a sheet, laid out by the printer driver (also accordion pairs).
/// </summary>
public interface IDriverManagedTwoUpPrintQueue : IPrintQueue
{
}
