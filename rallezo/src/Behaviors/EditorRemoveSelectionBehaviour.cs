/*
 * Clears the editor's canvas selection when the attached EditorView receives a pointer press.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Xaml.Interactivity;
using rallezo.Views.Editor;
using rallezo.ViewModels.Editor;

namespace rallezo.Behaviors;

public class EditorRemoveSelectionBehaviour : Behavior<Control>
{
    private EditorView _editorView;

    protected override void OnAttached()
    {
        base.OnAttached();

        // On any other control, the behaviour adds no handler and does nothing.
        if (AssociatedObject is not EditorView editorView)
        {
            return;
        }

        _editorView = editorView;
        AssociatedObject.PointerPressed += AssociatedObject_PointerPressed;
        
    }

    protected override void OnDetaching()
    {
        base.OnDetaching();

        if (AssociatedObject is null)
        {
            return;
        }

        AssociatedObject.PointerPressed -= AssociatedObject_PointerPressed;
        _editorView = null;
    }
    
    private void AssociatedObject_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The press is marked handled only after the selection has been cleared through the view
        // model.
        if (AssociatedObject is not null && _editorView?.DataContext is EditorViewModel editorViewModel)
        {
            editorViewModel.SelectCanvasObject(null);
            e.Handled = true;
        }
    }
    
}
