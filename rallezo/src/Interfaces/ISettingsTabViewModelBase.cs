/*
 * Extends the tab view model contract with an asynchronous save for settings tabs.
 */
using System.Threading.Tasks;
using rallezo.ViewModels;

namespace rallezo.Interfaces;

public interface ISettingsTabViewModelBase : ITabViewModelBase
{
    Task SaveData();
}
