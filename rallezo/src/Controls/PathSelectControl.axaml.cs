/*
 * Turns a button into a single-file picker: a click opens the platform open-file dialog, and the
 * chosen file's local path becomes Path. A clear button found by name in the template resets Path
 * to a sentinel text meaning nothing is selected. Both selecting and clearing execute the
 * inherited Command with the new Path as parameter; a cancelled dialog, or clearing when nothing
 * is selected, runs nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;

namespace rallezo.Controls;

public class PathSelectControl : Button
{
    public static readonly DirectProperty<PathSelectControl, string> PathProperty =
        AvaloniaProperty.RegisterDirect<PathSelectControl, string>(
            nameof(Path),
            o => o.Path,
            (o, v) => o.Path = v
        );

    public static readonly StyledProperty<FilePickerFileType?> FileTypeFilterProperty =
        AvaloniaProperty.Register<PathSelectControl, FilePickerFileType?>(
            nameof(FileTypeFilter));

    public static readonly StyledProperty<PathPlaceholderAlignment> PlaceholderAlignmentProperty =
        AvaloniaProperty.Register<PathSelectControl, PathPlaceholderAlignment>(
            nameof(PlaceholderAlignment));

    /// <summary>
    /// The padding is a function of the control rather than a fixed thickness, so a consumer can
    /// derive it from the control's state.
    /// </summary>
    public static readonly StyledProperty<Func<PathSelectControl, Thickness>?>
        PlaceholderPaddingProperty =
            AvaloniaProperty.Register<PathSelectControl, Func<PathSelectControl, Thickness>?>(
                nameof(PlaceholderPadding));

    public static readonly StyledProperty<string> PlaceholderTextProperty =
        AvaloniaProperty.Register<PathSelectControl, string>(nameof(PlaceholderText));

    /// <summary>
    /// The sentinel is both the starting value and what ClearPath restores; ClearPath compares
    /// against this exact text.
    /// </summary>
    private string _path = "!!NOT SELECTED!!";
    private Button? _clearButton;

    public string Path
    {
        get => _path;
        private set => SetAndRaise(PathProperty, ref _path, value);
    }

    public FilePickerFileType? FileTypeFilter
    {
        get => GetValue(FileTypeFilterProperty);
        set => SetValue(FileTypeFilterProperty, value);
    }

    public PathPlaceholderAlignment PlaceholderAlignment
    {
        get => GetValue(PlaceholderAlignmentProperty);
        set => SetValue(PlaceholderAlignmentProperty, value);
    }

    public Func<PathSelectControl, Thickness>? PlaceholderPadding
    {
        get => GetValue(PlaceholderPaddingProperty);
        set => SetValue(PlaceholderPaddingProperty, value);
    }

    public string PlaceholderText
    {
        get => GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public PathSelectControl()
    {
        Click += OnClick;
        // Clipping keeps template content, such as a long path, from drawing outside the button.
        ClipToBounds = true;
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Unsubscribe first to avoid double-registration
        if (_clearButton != null) _clearButton.Click -= OnClearButtonClick;

        // Get the clear button
        _clearButton = e.NameScope.Find<Button>("PART_ClearButton");


        // Without a PART_ClearButton in the template the field stays null and no clear action
        // exists; reapplying a template rewires the handler to the new button.
        if (_clearButton != null) _clearButton.Click += OnClearButtonClick;
    }

    private void OnClearButtonClick(object? sender, RoutedEventArgs e)
    {
        // Marking the click handled stops it bubbling to this button's own Click, which would
        // otherwise open the picker right after clearing.
        e.Handled = true;
        ClearPath();
    }

    /// <summary>
    /// Event handlers return void, so this is async void; it awaits the picker so Path is set only
    /// after the dialog closes.
    /// </summary>
    private async void OnClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        await SelectPath();
    }

    public void ClearPath()
    {
        // Clearing twice does nothing the second time, so Command does not fire again for the same
        // empty state.
        if (Path != "!!NOT SELECTED!!")
        {
            Path = "!!NOT SELECTED!!";
            Command?.Execute(Path);
        }
    }

    public async System.Threading.Tasks.Task SelectPath()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // With no FileTypeFilter the dialog offers all files, otherwise only the given type;
        // AllowMultiple false means at most one result.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                FileTypeFilter = FileTypeFilter is null
                    ? [FilePickerFileTypes.All]
                    : [FileTypeFilter],
                AllowMultiple = false
            }
        );

        // A cancelled dialog yields no files, leaving Path and Command untouched; LocalPath turns
        // the file URI into a file-system path.
        if (files.Count == 1)
        {
            Path = files[0].Path.LocalPath;
            Command?.Execute(Path);
        }
    }
}
