/*
 * Quick instrumentation contract: seed one from a setting, read them with an optional in-use
 * filter, and update a set.
 */
using rallezo.Services.QuickInstrumentations.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.QuickInstrumentations
{
    public interface IQuickInstrumentationService
	{
        /// <summary>
        /// Takes both setting and display names, plus mandatory and editable flags.
        /// </summary>
        Task AddQuickInstrumentationFromSettingIfRequired(Guid id, string settingName, string displayName, string icon, int displayIndex, bool IsMandatory, string instrumentation, bool isEditable);
        Task<IEnumerable<QuickInstrumentationModel>> GetQuickInstrumentationsAsync(bool inUseOnly = false);
        Task UpdateQuickInstrumentationsAsync(IEnumerable<QuickInstrumentationModel> quickInstrumentationModels);
    }
}
