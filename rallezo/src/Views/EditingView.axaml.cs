/*
 * Connects the editing screen's keys and copy, cut, paste and delete buttons to the view model's
 * editor. A key handler on the whole view sees each key before the focused control does. It
 * decides whether the key is a save, add-object, freeform-draw, clipboard, undo, redo or delete
 * shortcut, and it lets a focused text box keep its own editing keys. The clipboard handlers try a
 * focused text box first, then a selected canvas object or a selected page region, depending on
 * the editor's SelectionMode. Focus handlers on the file-detail fields switch
 * CanDeleteSelectedFile off while a field is being edited and back on when editing ends.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.ViewModels;
using rallezo.ViewModels.Editor;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Input;
using rallezo.Services.FileNaming.Models;
using rallezo.Utilities;
using rallezo.Views.Editor;
using UnitsNet;
using UnitsNet.Units;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SelectionMode = rallezo.Domain.Entities.SelectionMode;

namespace rallezo.Views;

public partial class EditingView: ReactiveUserControl<EditingViewModel>
{
    public EditingView()
    {
        InitializeComponent();
        this.WhenActivated((Action<IDisposable> disposable) => { });
        // Tunnel routing runs this handler before the focused child gets the key, so shortcuts
        // work wherever focus is; the handler must therefore step aside on purpose for
        // text-editing keys.
        AddHandler(KeyDownEvent, EditingView_KeyDown, RoutingStrategies.Tunnel);
        Zoom.FitRequested += fit => EditorView.Fit(fit);
    }

    /// <summary>
    /// Maps a letter to an add-object command for the primary modifier plus Shift; for example
    /// Cmd+Shift+R on macOS or Ctrl+Shift+R elsewhere adds a rectangle. Null means the key is no
    /// shortcut, so the key handler moves on to its later checks.
    /// </summary>
    private static ICommand? AddObjectCommand(EditingViewModel viewModel, Key key) => key switch
    {
        Key.T => viewModel.EditorViewModel.AddTextCommand,
        Key.R => viewModel.EditorViewModel.AddRectangleCommand,
        Key.O => viewModel.EditorViewModel.AddOvalCommand,
        Key.C => viewModel.EditorViewModel.AddCircleCommand,
        Key.L => viewModel.EditorViewModel.AddLineCommand,
        Key.A => viewModel.EditorViewModel.AddArrowCommand,
        Key.K => viewModel.EditorViewModel.AddCutCommand,
        Key.E => viewModel.EditorViewModel.AddExcerptCommand,
        Key.F => viewModel.EditorViewModel.AddFreeformCommand,
        Key.W => viewModel.EditorViewModel.AddWorkDetailsCommand,
        Key.P => viewModel.EditorViewModel.AddPartNumbersCommand,
        Key.G => viewModel.EditorViewModel.AddPageNumbersCommand,
        Key.I => viewModel.EditorViewModel.AddPartInstrumentsCommand,
        Key.M => viewModel.EditorViewModel.AddImageCommand,
        _ => null
    };

    /// <summary>
    /// Only A and L have freeform variants, reached with the primary modifier plus Alt; every other
    /// key yields null.
    /// </summary>
    private static ICommand? DrawFreeformLineCommand(EditingViewModel viewModel, Key key) => key switch
    {
        Key.A => viewModel.EditorViewModel.AddFreeformArrowCommand,
        Key.L => viewModel.EditorViewModel.AddFreeformLineCommand,
        _ => null
    };

    /// <summary>
    /// Each opening shows the details of the row's file afresh; saving or cancelling them closes
    /// the flyout. While they are open, deleting the selected file is switched off.
    /// </summary>
    private void OnFileDetailsOpening(object? sender, EventArgs e)
    {
        if (sender is Flyout { Target.DataContext: IFile file } flyout
            && ViewModel?.TryFileDetailsFor(file) is { } details)
        {
            ViewModel.CanDeleteSelectedFile = false;
            details.Closed.Take(1).Subscribe(_ => flyout.Hide());
            flyout.Content = new FileDetailsView { DataContext = details };
        }
    }

    /// <summary>
    /// Clearing the flyout content detaches the details view once the flyout closes. Deletion is
    /// re-enabled unless focus still rests on a field inside Files; if the focused element is a
    /// text box outside Files, the flag is set back to true.
    /// </summary>
    private void OnFileDetailsClosed(object? sender, EventArgs e)
    {
        if (sender is Flyout flyout)
            flyout.Content = null;

        if (ViewModel is not null)
        {
            Visual? focus = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
            if (focus is null
                || !Files.IsVisualAncestorOf(focus)
                || !IsListBoxField(focus))
            {
                ViewModel.CanDeleteSelectedFile = true;
            }
        }
    }

    /// <summary>
    /// While a field has focus, Delete and Backspace belong to the field, so deleting the selected
    /// file is switched off.
    /// </summary>
    private void ListBoxField_GotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (ViewModel is not null
            && IsListBoxField(sender))
        {
            ViewModel.CanDeleteSelectedFile = false;
        }
    }

    private void ListBoxField_LostFocus(object? sender, FocusChangedEventArgs e)
    {
        if (ViewModel is not null
            && IsListBoxField(sender))
        {
            ViewModel.CanDeleteSelectedFile = true;
        }
        
        // A NumericUpDown left empty is set to 0 when it loses focus, so it never keeps a null
        // value.
        if (sender is NumericUpDown { Value: null } numeric)
        {
            numeric.Value = 0M;
        }
    }

    /// <summary>
    /// FileDetailsView counts as a field as well, so focus on the details control also blocks file
    /// deletion.
    /// </summary>
    private static bool IsListBoxField(object? sender)
    {
        return sender is TextBox
               or NumericUpDown
               or FileDetailsView;
    }

    /// <summary>
    /// Declared async void because it is an event handler. Where it awaits, e.Handled is set before
    /// the await, because routing goes on once the handler yields and a later assignment would come
    /// too late.
    /// </summary>
    private async void EditingView_KeyDown(object? sender, KeyEventArgs e)
    {
        var hotkeys = Application.Current!.PlatformSettings!.HotkeyConfiguration;
        if (sender is null
            || ViewModel is not {} viewModel)
        {
            return;
        }

        // Command on macOS, Ctrl elsewhere. The custom shortcuts below compare modifiers for exact
        // equality, so pressing an extra modifier stops them from matching.
        KeyModifiers modifiers = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

        // The ancestor check also catches keys raised by parts inside a TextBox's template, not
        // only by the TextBox itself.
        bool textBoxInFocus = e.Source is TextBox || ((e.Source as Visual)?.FindAncestorOfType<TextBox>() is not null);
        // Delete and Backspace act on a region only when the editor holds focus, and only there
        // is paste marked handled before it awaits the clipboard.
        bool editorInFocus = e.Source is Visual visual && (visual == EditorView || EditorView.IsVisualAncestorOf(visual));
        
        if (e.KeyModifiers == modifiers
            && e.Key == Key.S)
        {
            if (viewModel.SaveCommand is ICommand saveCommand && saveCommand.CanExecute(null))
            {
                saveCommand.Execute(null);
            }
            // The key is marked handled even when saving isn't possible, so Ctrl or Cmd+S never
            // reaches a child control.
            e.Handled = true;
            return;
        }
        
        if (e.KeyModifiers == (modifiers | KeyModifiers.Shift)
            && AddObjectCommand(viewModel, e.Key) is { } addCommand)
        {
            if (addCommand.CanExecute(false))
            {
                addCommand.Execute(false);
                // Background priority makes the focus change run after work already queued at
                // higher priority, such as layout, so focus moves back to the page only after the
                // command's changes are processed.
                Dispatcher.UIThread.Post(EditorView.FocusPage, DispatcherPriority.Background);
            }
            e.Handled = true;
            return;
        }

        // Unlike the add-object shortcuts, freeform drawing is skipped while a text box has focus.
        if (e.KeyModifiers == (modifiers | KeyModifiers.Alt)
            && !textBoxInFocus
            && DrawFreeformLineCommand(viewModel, e.Key) is { } drawCommand)
        {
            if (drawCommand.CanExecute(false))
            {
                drawCommand.Execute(false);
                Dispatcher.UIThread.Post(EditorView.FocusPage, DispatcherPriority.Background);
            }
            e.Handled = true;
            return;
        }

        bool IsHotkeyMatch(IEnumerable<KeyGesture> gestures) => gestures.Any(gesture => gesture.Matches(e));

        // Redo matches the platform's configured redo gestures and also the primary modifier plus
        // Shift plus Z.
        bool isRedo = IsHotkeyMatch(hotkeys.Redo)
                      || (e.KeyModifiers == (modifiers | KeyModifiers.Shift)
                          && e.Key == Key.Z);
        
        // Returning without setting Handled lets the event keep tunnelling to the text box, which
        // then performs its own undo, redo or clipboard action.
        if (textBoxInFocus
            && (isRedo
                || IsHotkeyMatch(hotkeys.Undo)
                || IsHotkeyMatch(hotkeys.Copy)
                || IsHotkeyMatch(hotkeys.Cut)
                || IsHotkeyMatch(hotkeys.Paste)
               )) 
            return;

        // The checks run in a fixed order: clipboard first, then redo, then undo. A key that
        // matches more than one gesture takes the first branch that matches.
        if (IsHotkeyMatch(hotkeys.Copy))
        {
            CopyButton_Click(sender, e);
        }
        else if (IsHotkeyMatch(hotkeys.Cut))
        {
            CutButton_Click(sender, e);
        }
        else if (IsHotkeyMatch(hotkeys.Paste))
        {
            if (editorInFocus) e.Handled = true;
            PasteButton_Click(sender, e);
        }
        else if (isRedo)
        {
            e.Handled = true;
            await viewModel.EditorViewModel.RedoAsync();
        }
        else if (IsHotkeyMatch(hotkeys.Undo))
        {
            e.Handled = true;
            await viewModel.EditorViewModel.UndoAsync();
        }
        else if ((e.Key == Key.Back || e.Key == Key.Delete) && e.KeyModifiers == KeyModifiers.None && editorInFocus && !textBoxInFocus && !viewModel.EditorViewModel.IsEditingRegionPoints)
        {
            DeleteButton_Click(sender, e);
        }
    }

    /// <summary>
    /// The focused element is read from the main window's top level. A focused text box that can
    /// copy takes priority. Otherwise a selected canvas object is copied, or else a non-empty
    /// region.
    /// </summary>
    public async void CopyButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
        if (topLevel is null) return;
#pragma warning disable CA1416 // This call site is reachable on all platforms. TopLevel has multiple variants for different platforms (WindowTopLevel, EmbeddableTopLevel, …)
        var focus = topLevel.FocusManager;
#pragma warning restore CA1416
        if (focus is null) return;

        if (focus.GetFocusedElement() is TextBox { CanCopy: true } textBox)
        {
            textBox.Copy();
            e.Handled = true;
            return;
        }

        if (ViewModel?.FilesContext.SelectedFile is null) return;
        
        var editor = ViewModel.EditorViewModel;
        
        if (editor.SelectionMode == SelectionMode.ObjectSelect && editor.CanvasContext.SelectedCanvasObject is not null)
        {
            await editor.CopyObjectAsync(ClipboardMethod.Copy);
            e.Handled = true;
        }
        else if (editor.SelectionMode == SelectionMode.RegionSelect && editor.SelectedRegionWidth > 0 && editor.SelectedRegionHeight > 0)
        {
            var panel = EditorView.ImageObjectsHost;
            var rect = new Rect(editor.SelectedRegionLeft, editor.SelectedRegionTop, editor.SelectedRegionWidth, editor.SelectedRegionHeight);
            
            // The region is rendered from ImageObjectsHost into a bitmap and encoded into bytes.
            // Those bytes go to the editor together with the captured area, the page and the file
            // name. The using declarations dispose the bitmap and stream only after the awaited
            // copy finishes.
            using var bitmap = RegionCapture.CaptureRegion(topLevel, panel, rect, pageOutline: editor.RegionPageOutline);
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            var imageBytes = stream.ToArray();

            await editor.CopyRegionAsync(
                imageBytes,
                RegionCapture.CapturedArea(rect),
                ViewModel.FilesContext.PageNumber,
                ViewModel.FilesContext.SelectedFile.FullFileName, 
                creationMethod: ClipboardMethod.Copy
            );
            e.Handled = true;
        }
    }

    /// <summary>
    /// Follows the same order as copy. A region cut also passes the file's page count, which the
    /// copy path does not.
    /// </summary>
    public async void CutButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
        if (topLevel is null) return;
#pragma warning disable CA1416 // This call site is reachable on all platforms. TopLevel has multiple variants for different platforms (WindowTopLevel, EmbeddableTopLevel, …)
        var focus = topLevel.FocusManager;
#pragma warning restore CA1416
        if (focus is null) return;

        if (focus.GetFocusedElement() is TextBox { CanCut: true } textBox)
        {
            textBox.Cut();
            e.Handled = true;
            return;
        }
        
        if (ViewModel?.FilesContext.SelectedFile is null) return;
        
        var editor = ViewModel.EditorViewModel;

        if (editor.SelectionMode == SelectionMode.ObjectSelect
            && editor.CanvasContext.SelectedCanvasObject is not null)
        {
            await editor.CutObjectAsync();
            e.Handled = true;
        }
        else if (editor.SelectionMode == SelectionMode.RegionSelect && editor.SelectedRegionWidth > 0 && editor.SelectedRegionHeight > 0)
        {
            var panel = EditorView.ImageObjectsHost;
            var rect = new Rect(editor.SelectedRegionLeft, editor.SelectedRegionTop, editor.SelectedRegionWidth, editor.SelectedRegionHeight);
            
            // Capture the region
            using var bitmap = RegionCapture.CaptureRegion(topLevel, panel, rect, pageOutline: editor.RegionPageOutline);
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            var imageBytes = stream.ToArray();

            await editor.CutRegionAsync(
                imageBytes,
                RegionCapture.CapturedArea(rect),
                ViewModel.FilesContext.PageNumber,
                ViewModel.FilesContext.SelectedFile.NumPages,
                ViewModel.FilesContext.SelectedFile.FullFileName
            );
            e.Handled = true;
        }
    }

    /// <summary>
    /// Text takes precedence. When the clipboard offers text, only a focused text box that can
    /// paste receives it, even if canvas objects are also offered. Canvas objects are read only
    /// from in-process clipboard data.
    /// </summary>
    public async void PasteButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
        if (topLevel is null) return;
        
        var clipboard = topLevel.Clipboard;
        if (clipboard is null) return;
        
        var formats = await clipboard.GetDataFormatsAsync();
        // Canvas objects on the clipboard are recognised by this application format name; their
        // serialized string goes to the editor unchanged.
        var rallezoCustomFormat = DataFormat.CreateStringApplicationFormat("x-rallezo-canvasobjects.json");
        if (formats.Contains(DataFormat.Text))
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. TopLevel has multiple variants for different platforms (WindowTopLevel, EmbeddableTopLevel, …)
            var focus = topLevel.FocusManager;
#pragma warning restore CA1416
            if (focus is null) return;
            
            if (focus.GetFocusedElement() is TextBox { CanPaste: true } textBox)
            {
                textBox.Paste();
                e.Handled = true;
            }
        }
        else if (formats.Contains(rallezoCustomFormat))
        {
            var transfer = await clipboard.TryGetInProcessDataAsync();
            // No in-process data means no canvas objects from this process, so paste ends with e
            // unhandled.
            if (transfer is null) return;
            
            if (ViewModel?.FilesContext.SelectedFile is null) return;

            if (await transfer.TryGetValueAsync(rallezoCustomFormat) is { } serializedObject)
            {
                await ViewModel.EditorViewModel.PasteObjectAsync(
                    serializedObject,
                    ViewModel.FilesContext.PageNumber,
                    ViewModel.FilesContext.SelectedFile.NumPages,
                    ViewModel.FilesContext.SelectedFile.FullFileName
                    );
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Acts only on a non-empty region selection. In object mode, or when a region has zero size,
    /// nothing is deleted here.
    /// </summary>
    public async void DeleteButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel?.FilesContext.SelectedFile is null) return;
        var editor = ViewModel.EditorViewModel;
        
        if (editor.SelectionMode == SelectionMode.RegionSelect && editor.SelectedRegionWidth > 0 && editor.SelectedRegionHeight > 0)
        {
            await editor.AddAreaCoverForTextCanvasObject(
                pageNumber: ViewModel.FilesContext.PageNumber,
                specifiedFullFileName: ViewModel.FilesContext.SelectedFile.FullFileName,
                numPages: ViewModel.FilesContext.SelectedFile.NumPages
            );
            e.Handled = true;
        }
    }
}
