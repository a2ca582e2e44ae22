/*
 * Deletes the selected canvas object when Delete or Backspace is pressed anywhere in the main
 * window, but only while the attached control shows a canvas object inside a Canvas within an
 * EditorView. On attach it subscribes to the window's KeyDown and remembers that window, so detach
 * unsubscribes from that same window. Each key press checks the same conditions again, because the
 * control's data context or placement can change after attachment.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using rallezo.ViewModels.Editor;
using rallezo.Views;
using rallezo.Views.Editor;

namespace rallezo.Behaviors
{
    public class CanvasObjectKeyPressBehavior : Behavior<Control>
    {
        private MainWindow? _window;

        protected override void OnAttachedToVisualTree()
        {
            if (AssociatedObject is null || AssociatedObject.DataContext is not ICanvasObject || AssociatedObject.FindAncestorOfType<Canvas>() is null ||
                AssociatedObject.FindAncestorOfType<EditorView>() is null)
                return;

            // The handler goes on the window rather than the control, so keys reach it without the
            // control having focus; a top level that is not a MainWindow gets no handler.
            var window = TopLevel.GetTopLevel(AssociatedObject) as MainWindow;
            if (window is null)
                return;

            window.KeyDown += MainWindow_KeyDown;
            _window = window;
        }

        protected override void OnDetachedFromVisualTree()
        {
            // Only a handler that was actually added gets removed, from the window it was
            // added to.
            if (_window is null)
                return;

            _window.KeyDown -= MainWindow_KeyDown;
            _window = null;
        }

        private void MainWindow_KeyDown(object? sender, KeyEventArgs e)
        {
            if (AssociatedObject is null
                || AssociatedObject.DataContext is not ICanvasObject
                || AssociatedObject.FindAncestorOfType<Canvas>() is null
                || AssociatedObject.FindAncestorOfType<EditorView>() is not EditorView editorView
                || editorView.DataContext is not EditorViewModel editorViewModel)
                return;

            // Handled is set only for these two keys, so other keys keep routing.
            if (e.Key == Avalonia.Input.Key.Delete || e.Key == Avalonia.Input.Key.Back)
            {
                editorViewModel.DeleteSelectedCanvasObject();
                e.Handled = true;
            }
        }
    }
}
