namespace rallezo.Services.Printing.PrintQueues;

/// <summary>
/// The queue for booklets that the printer driver lays out.
/// </summary>
public interface IDriverManagedBookletPrintQueue : IPrintQueue
{
}
