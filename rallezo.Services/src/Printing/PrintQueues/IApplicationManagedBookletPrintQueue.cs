namespace rallezo.Services.Printing.PrintQueues;

/// <summary>
/// The queue for booklets that the app lays out sheet by sheet.
/// </summary>
public interface IApplicationManagedBookletPrintQueue : IPrintQueue
{
}
