/*
 * Remembers the chosen ensemble id in a setting and falls back to the default ensemble whenever
 * that setting is absent or names an ensemble that is no longer listed. SetAsync reads the current
 * effective id before it stores the new one, and raises Changed only when the two differ.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.Settings;

namespace rallezo.Services.Ensembles
{
    /// <summary>
    ///     Keeps the chosen ensemble in the settings, so the choice is remembered between sessions.
    /// </summary>
    public sealed class CurrentEnsemble : ICurrentEnsemble
    {
        /// <summary>
        /// The key that both GetIdAsync and SetAsync read and write.
        /// </summary>
        private const string CurrentEnsembleIdSetting = "InstrumentationSettings.CurrentEnsembleId";

        private readonly IEnsembleService _ensembleService;
        private readonly ISettingsService _settingsService;

        public CurrentEnsemble(IEnsembleService ensembleService, ISettingsService settingsService)
        {
            _ensembleService = ensembleService;
            _settingsService = settingsService;
        }

        /// <summary>
        ///     Raised, with the new ensemble, when the choice changes.
        /// </summary>
        public event EventHandler<Guid>? Changed;

        /// <summary>
        ///     The ensemble the settings remember, provided it is still there,
        ///     otherwise the default ensemble.
        /// </summary>
        public async Task<Guid> GetIdAsync(CancellationToken cancellationToken = default)
        {
            if (await _settingsService.HasSettingAsync(CurrentEnsembleIdSetting))
            {
                var remembered = await _settingsService.ReadSettingAsync<Guid>(CurrentEnsembleIdSetting);
                var ensembles = await _ensembleService.GetEnsemblesAsync(cancellationToken);
                // A remembered id that is no longer among the ensembles falls through to the
                // default; the stale setting stays stored.
                if (ensembles.Any(e => e.Id == remembered))
                {
                    return remembered;
                }
            }

            return await _ensembleService.GetDefaultEnsembleIdAsync(cancellationToken);
        }

        /// <summary>
        ///     Stores the choice, telling anyone who wants to know when it has changed.
        /// </summary>
        public async Task SetAsync(Guid id, CancellationToken cancellationToken = default)
        {
            // The previous value is the effective id, default included: if nothing is stored and
            // the default's id is set, the setting is written but Changed is not raised.
            var previous = await GetIdAsync(cancellationToken);
            // Checks whether the setting exists, and so whether to update it or create it.
            if (await _settingsService.HasSettingAsync(CurrentEnsembleIdSetting))
            {
                await _settingsService.UpdateSettingAsync(CurrentEnsembleIdSetting, id);
            }
            else
            {
                await _settingsService.CreateSettingAsync(CurrentEnsembleIdSetting, id);
            }

            if (previous != id)
            {
                // Raised only after the setting is stored, so a handler that calls GetIdAsync sees
                // the new id, provided that ensemble is still listed.
                Changed?.Invoke(this, id);
            }
        }
    }
}
