namespace rallezo.Services.Printing.PrintQueues;

/// <summary>
/// The queue for pages printed on both sides, flipped on the short edge.
/// </summary>
public interface IDoubleSidedShortEdgePrintQueue : IPrintQueue
{
}
