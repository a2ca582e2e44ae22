/*
 * Contract for a tab's header, icon and tooltip, with asynchronous initialisation.
 */
using Projektanker.Icons.Avalonia.Models;

namespace rallezo.ViewModels;

public interface ITabViewModelBase
{
    string HeaderPropertyName { get; }
    string Header { get; }
    IconModel Icon { get; }
    string ToolTip { get; }
    Task InitialiseAsync();
}
