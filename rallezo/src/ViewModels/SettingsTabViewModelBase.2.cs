/*
 * Base class for settings tabs: it passes the translation source and the header and tooltip keys
 * to TabViewModelBase and adds an overridable SaveData hook.
 */
using rallezo.Interfaces;
using rallezo.Lang;
using System.Threading.Tasks;

namespace rallezo.ViewModels;

public class SettingsTabViewModelBase : TabViewModelBase, ITabViewModelBase, ISettingsTabViewModelBase
{
    public SettingsTabViewModelBase(TranslationSource translationSource, string headerPropertyName, string toolTipPropertyName) : base(translationSource, headerPropertyName, toolTipPropertyName)
    {
    }

    /// <summary>
    /// The default completes at once and saves nothing; subclasses override it.
    /// </summary>
    public virtual async Task SaveData()
    {

    }
}
