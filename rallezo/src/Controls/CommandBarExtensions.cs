/*
 * Gives a command bar its primary commands measured against its width: as many show as fit, and
 * the bar's dynamic overflow moves the rest into its overflow menu, and back, as the width changes.
 */
using Avalonia.Controls;

namespace rallezo.Controls;

public static class CommandBarExtensions
{
    public static void SetMeasuredPrimaryCommands(this CommandBar bar, IEnumerable<ICommandBarElement> commands)
    {
        var all = commands.ToList();
        bar.PrimaryCommands.Clear();
        foreach (var command in all)
            bar.PrimaryCommands.Add(command);
        bar.IsDynamicOverflowEnabled = true;
    }
}
