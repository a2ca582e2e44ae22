using System.Threading.Tasks;
using Projektanker.Icons.Avalonia.Models;

namespace rallezo.ViewModels;

/// <summary>
/// Common contract of tab page view models.
/// </summary>
public interface ITabViewModelBase
{
    /// <summary>
    /// Initialises the view model asynchronously.
    /// </summary>
    public Task InitialiseAsync();

    /// <summary>
    /// Name of the viewmodel's header property
    /// </summary>
    public string HeaderPropertyName { get; }

    /// <summary>
    /// Display name of the tab page
    /// </summary>
    public string Header { get; }

    /// <summary>
    /// Icon of the tab page
    /// </summary>
    public IconModel Icon { get; }

    /// <summary>
    /// Tooltip for the tab page
    /// </summary>
    public string ToolTip { get; }

}
