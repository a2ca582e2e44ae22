/*
 * Maps a paper configuration group status to Avalonia brushes: green for Valid, red for Invalid
 * and dark gray for any other value, with white text for every status.
 */
using Avalonia.Media;

namespace rallezo.ViewModels.Settings.Printer;

public static class PaperConfigurationStatusExtensions
{
    public static IBrush ToBackgroundColor(this PaperConfigurationGroupStatus status)
    {
        return status switch
        {
            PaperConfigurationGroupStatus.Valid => Brushes.Green,
            PaperConfigurationGroupStatus.Invalid => Brushes.Red,
            _ => Brushes.DarkGray
        };
    }

    public static IBrush ToForegroundColor(this PaperConfigurationGroupStatus status)
    {
        return Brushes.White;
    }
}
