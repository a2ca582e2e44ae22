/*
 * Reads and writes quick instrumentation records, each call creating and disposing its own EF Core
 * context. The get method projects stored entities into models ordered by DisplayIndex. The update
 * method synchronises the store with a complete list of models: it deletes records whose Id is
 * absent from the list, then adds or overwrites the others.
 * AddQuickInstrumentationFromSettingIfRequired seeds a single record when its Id is missing,
 * taking the instrumentation text from a named setting if that setting exists and then deleting
 * the setting.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Services.QuickInstrumentations.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.QuickInstrumentations
{
    public class QuickInstrumentationService : IQuickInstrumentationService
    {
        private IDbContextFactory<ApplicationDbContext> _contextFactory;
        private ILogger<QuickInstrumentationService> _logger;
        private ISettingsService _settingsService;

        public QuickInstrumentationService(IDbContextFactory<ApplicationDbContext> contextFactory, ILogger<QuickInstrumentationService> logger, ISettingsService settingsService)
        {
            _contextFactory = contextFactory;
            _logger = logger;
            _settingsService = settingsService;
        }

        public async Task<IEnumerable<QuickInstrumentationModel>> GetQuickInstrumentationsAsync(bool inUseOnly = false)
        {
            // The context is disposed when the method returns, which is safe because ToArrayAsync
            // has already loaded the results into memory.
            using var context = _contextFactory.CreateDbContext();
            var query = context.QuickInstrumentations.AsQueryable();

            if (inUseOnly)
            {
                query = query.Where(qi => qi.InUse);
            }

            // A null DisplayNames from the store becomes an empty dictionary. Sorting happens
            // after the projection, on the model's DisplayIndex.
            return await query.Select(qi => new QuickInstrumentationModel
            {
                Id = qi.Id,
                DisplayIndex = qi.DisplayIndex,
                DisplayNames = qi.DisplayNames ?? new Dictionary<string, string>(),
                Instrumentation = qi.Instrumentation,
                IsMandatory = qi.IsMandatory,
                Icon = qi.Icon,
                InUse = qi.InUse,
                IsEditable = qi.IsEditable
            }).OrderBy(qi => qi.DisplayIndex).ToArrayAsync();
        }

        /// <summary> Add quick instrumentation to data store. </summary> 
        public async Task UpdateQuickInstrumentationsAsync(IEnumerable<QuickInstrumentationModel> quickInstrumentationModels)
        {
            // The input must be the full desired set of records, because every stored record not
            // in it is deleted. An empty input removes all rows.
            using var context = _contextFactory.CreateDbContext();

            // Remove deleted quick instrumentations from the database
            var quickInstrumentations = await context.QuickInstrumentations.ToArrayAsync();

            // The query is deferred and runs when RemoveRange enumerates it. It scans every model
            // for each stored entity.
            var quickInstrumentationsToDelete = quickInstrumentations.Where(i => !quickInstrumentationModels.Any(m => m.Id == i.Id));

            context.QuickInstrumentations.RemoveRange(quickInstrumentationsToDelete);

            // Deletions are committed in their own save before any adds or updates. A failure in
            // the later save therefore leaves the deletions in place.
            await context.SaveChangesAsync();

            // Refresh the list of quick instrumentations from the database
            quickInstrumentations = await context.QuickInstrumentations.ToArrayAsync();

            // Add or update quick instrumentations
            foreach (var quickInstrumentationModel in quickInstrumentationModels)
            {
                // The lookup runs against the reloaded array, so it matches only records that
                // survived the deletion step.
                var quickInstrumentation = quickInstrumentations.FirstOrDefault(qi => qi.Id == quickInstrumentationModel.Id);

                if (quickInstrumentation == null)
                { // Add new quick instrumentation
                    quickInstrumentation = new()
                    {
                        Id = quickInstrumentationModel.Id
                    };

                    context.QuickInstrumentations.Add(quickInstrumentation);
                }

                // The model's dictionary is assigned by reference, not copied.
                quickInstrumentation.DisplayNames = quickInstrumentationModel.DisplayNames;
                quickInstrumentation.DisplayIndex = quickInstrumentationModel.DisplayIndex;
                quickInstrumentation.IsMandatory = quickInstrumentationModel.IsMandatory;
                quickInstrumentation.Instrumentation = quickInstrumentationModel.Instrumentation;
                quickInstrumentation.Icon = quickInstrumentationModel.Icon;
                quickInstrumentation.InUse = quickInstrumentationModel.InUse;
                quickInstrumentation.IsEditable = quickInstrumentationModel.IsEditable;
            }

            // Save changes
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// This is a one-off migration step. Once a record with this Id exists, the call changes
        /// nothing, and the named setting is left untouched.
        /// </summary>
        public async Task AddQuickInstrumentationFromSettingIfRequired(Guid id, string settingName, string displayName, string icon, int displayIndex, bool IsMandatory, string instrumentation, bool isEditable)
        {
            using var context = _contextFactory.CreateDbContext();

            var quickInstrumentationExists = await context.QuickInstrumentations.AnyAsync(qi => qi.Id == id);

            if (!quickInstrumentationExists)
            {
                // When the setting exists, its stored string replaces the instrumentation argument
                // and the setting is deleted, so a later call cannot read it again. Otherwise the
                // argument is used as given.
                var settingExists = await _settingsService.HasSettingAsync(settingName);

                if (settingExists)
                {
                    instrumentation = await _settingsService.ReadSettingAsync<string>(settingName);
                    await _settingsService.DeleteSettingAsync(settingName);
                }

                // The seeded entity sets DisplayName from the single displayName argument and is
                // always created with InUse set to true.
                var quickInstrumentation = new Domain.Entities.QuickInstrumentation
                {
                    Id = id,
                    DisplayIndex = displayIndex,
                    DisplayName = displayName,
                    Instrumentation = instrumentation,
                    IsMandatory = IsMandatory,
                    Icon = icon,
                    InUse = true,
                    IsEditable = isEditable
                };

                context.QuickInstrumentations.Add(quickInstrumentation);

                await context.SaveChangesAsync();
            }
        }
    }
}
