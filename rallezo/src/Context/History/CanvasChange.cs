/*
 * An undo/redo entry that swaps the live canvas with its stored memento, so applying it twice
 * restores the starting state.
 */
using System.Threading.Tasks;

namespace rallezo.Context.History;

public sealed class CanvasChange(CanvasContextMemento memento) : IHistoryChange
{
    public CanvasContextMemento Memento { get; set; } = memento;

    public Task SwapAsync(HistorySwap swap)
    {
        // The current state is captured before applying and is stored afterwards, so the next swap
        // reverses this one.
        var current = swap.Canvas.CreateMemento();

        (double width, double height) = swap.CanvasSizeNow();

        swap.Canvas.ApplyMemento(Memento, width, height, swap.Fonts, swap.Files.PageNumber,
            swap.Files.SelectedFile?.NumPages ?? 0);

        Memento = current;
        return Task.CompletedTask;
    }
}
