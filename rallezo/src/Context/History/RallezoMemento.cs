/*
 * Pairs a canvas snapshot with the selected file id and page index, so undo restores both.
 */
namespace rallezo.Context.History
{
    public sealed class RallezoMemento
    {
        public CanvasContextMemento Canvas { get; }
        public FilesContextMemento Files { get; }

        public RallezoMemento(CanvasContextMemento canvas, FilesContextMemento files)
        {
            Canvas = canvas;
            Files = files;
        }
    }
}
