using Avalonia.Controls;
using Avalonia.Media;

namespace rallezo.Views.Dialogs;

/// <summary>
/// What every dialog's title is. The width it gets is not decoration: an
/// untruncated one is what sets a dialog's width, so each window runs it all
/// on one line when the text allows and wraps into as few as possible when
/// it doesn't.
/// </summary>
public static class DialogTitle
{
    /// <summary>
    /// The title block, to be put as a dialog's <c>TitleContent</c> on both
    /// platforms. The <c>dialogTitle</c> class is there for the rule in
    /// <c>DialogWindow.axaml</c>.
    /// </summary>
    public static TextBlock Create(string title) => new()
    {
        Text = title,
        TextWrapping = TextWrapping.Wrap,
        Classes = { "dialogTitle" }
    };
}
