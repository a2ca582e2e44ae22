/*
 * Holds the title text and optional icon for a dialog title, each property raising change
 * notifications for the bound View.
 */
using Avalonia.Media;
using ReactiveUI;

namespace rallezo.ViewModels.Dialogs;

/// <summary>
/// ViewModel for a dialog with a title consisting of an icon and a text.
/// </summary>
public class ContentDialogTitleViewModel : ViewModelBase
{
    private string _title = "";
    private string _icon = "mdi-alert-circle";
    /// <summary>
    /// The icon is hidden until ShowIcon is set, so the default icon name and the black brush have
    /// no effect until then.
    /// </summary>
    private bool _showIcon = false;

    private SolidColorBrush _iconColor = new(Colors.Black);

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }

    public string Icon
    {
        get => _icon;
        set => this.RaiseAndSetIfChanged(ref _icon, value);
    }

    public SolidColorBrush IconColor
    {
        get => _iconColor;
        set => this.RaiseAndSetIfChanged(ref _iconColor, value);
    }

    public bool ShowIcon
    {
        get => _showIcon;
        set => this.RaiseAndSetIfChanged(ref _showIcon, value);
    }
}
