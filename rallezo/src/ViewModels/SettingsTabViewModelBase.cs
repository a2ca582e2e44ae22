/*
 * Shared base for settings tabs that exposes the current validation texts as a list of problems,
 * and gives an overridable save that does nothing.
 */
using rallezo.Interfaces;
using rallezo.Lang;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.ViewModels
{
    public class SettingsTabViewModelBase : TabViewModelBase, ISettingsTabViewModelBase
    {
        public SettingsTabViewModelBase(TranslationSource translationSource, string headerPropertyName, string toolTipPropertyName) : base(translationSource, headerPropertyName, toolTipPropertyName)
        {
        }

        /// <summary>
        /// Rebuilt on every read: blank texts are dropped and duplicates are removed, keeping the
        /// order in which each text first appears.
        /// </summary>
        public IReadOnlyList<string> Problems => ValidationContext.Text.Where(text => !string.IsNullOrWhiteSpace(text)).Distinct().ToList();

        /// <inheritdoc />
        public virtual async Task SaveData()
        {
        }
    }
}
