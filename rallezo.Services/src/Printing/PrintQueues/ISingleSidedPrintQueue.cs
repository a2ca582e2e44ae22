namespace rallezo.Services.Printing.PrintQueues;

/// <summary>
/// The queue for one-sided pages, and the fold-outs of the other print types.
/// </summary>
public interface ISingleSidedPrintQueue : IPrintQueue
{
}
