/*
 * A tab view model that can also save its data asynchronously.
 */
using rallezo.ViewModels;

namespace rallezo.Interfaces;

public interface ISettingsTabViewModelBase : ITabViewModelBase
{
    Task SaveData();
}
