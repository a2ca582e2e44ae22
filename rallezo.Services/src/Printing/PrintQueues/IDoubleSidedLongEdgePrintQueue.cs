namespace rallezo.Services.Printing.PrintQueues;

/// <summary>
/// The queue for pages printed on both sides, flipped on the long edge.
/// </summary>
public interface IDoubleSidedLongEdgePrintQueue : IPrintQueue
{
}
