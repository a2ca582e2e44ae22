namespace rallezo.Services.Printing.PrintQueues;

/// <summary>
/// The queue for two pages a sheet, laid out by the app.
/// </summary>
public interface IApplicationManagedTwoUpPrintQueue : IPrintQueue
{
}
