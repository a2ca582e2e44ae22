/*
 * Stores the file-name building blocks in the database, split into an ordered in-use list and an
 * unused pool. Each method opens its own short-lived context from the factory, so no tracked state
 * is shared between calls. Reads project rows into models: in-use blocks are ordered by position
 * and unused ones alphabetically. Saving rebuilds the whole set from the two model lists, while a
 * separate call adds one unused block by name when no block with that display text exists.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.FileNaming;

public class FileNameComponentService : IFileNameComponentService
{
    private IDbContextFactory<ApplicationDbContext> _contextFactory;
    private ILogger<FileNameComponentService> _logger;

    public FileNameComponentService(IDbContextFactory<ApplicationDbContext> contextFactory, ILogger<FileNameComponentService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<FileNameComponentModel>> GetInUseFileNameComponents()
    {
        using var context = _contextFactory.CreateDbContext();
        // The ordering uses the DisplayIndex that SaveFileNameComponents writes (0, 1, 2, ...), so
        // blocks come back in their saved positions.
        return (
            await context.FileNameComponents.Where(f => f.InUse).Select(f => new FileNameComponentModel()
            {
                Id = f.Id, DisplayIndex = f.DisplayIndex, DisplayText = f.DisplayText,
                IsPunctuation = f.IsPunctuation, Token = f.Token
            }).OrderBy(f => f.DisplayIndex).ToArrayAsync())!;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<FileNameComponentModel>> GetNotInUseFileNameComponents()
    {
        using var context = _contextFactory.CreateDbContext();
        // Unused blocks all carry DisplayIndex -1 after a save, so they are sorted by DisplayText
        // instead.
        return (
            await context.FileNameComponents.Where(f => !f.InUse).Select(f => new FileNameComponentModel()
            {
                Id = f.Id, DisplayIndex = f.DisplayIndex, DisplayText = f.DisplayText,
                IsPunctuation = f.IsPunctuation, Token = f.Token
            }).OrderBy(f => f.DisplayText).ToArrayAsync())!;
    }

    /// <inheritdoc />
    public async Task SaveFileNameComponents(IEnumerable<FileNameComponentModel> inUseFileNameComponentModels,
        IEnumerable<FileNameComponentModel> notInUseFileNameComponentModels)
    {
        using var context = _contextFactory.CreateDbContext();
        // All rows are loaded and tracked here, so later lookups by Id search this list in memory
        // rather than querying again.
        var fileNameComponents = context.FileNameComponents.ToList();
        // A row is deleted only when its Id appears in neither list; e.g. rows A, B, C with in-use
        // [A] and unused [C] removes B. The filter is lazy and runs when RemoveRange enumerates
        // it.
        var fileNameComponentsToDelete = fileNameComponents.Where(f => inUseFileNameComponentModels.All(m => m.Id != f.Id) && notInUseFileNameComponentModels.All(m => m.Id != f.Id));
        context.FileNameComponents.RemoveRange(fileNameComponentsToDelete);
        // Deletions are committed in their own save before any row is added or updated.
        await context.SaveChangesAsync();
        var inUseFileNameComponentModelsList = inUseFileNameComponentModels.ToList();
        for (int i = 0; i < inUseFileNameComponentModelsList.Count; i++)
        {
            var fileNameComponentModel = inUseFileNameComponentModelsList[i];
            var fileNameComponent =
                fileNameComponents.FirstOrDefault(p => p.Id == fileNameComponentModel.Id);
            // An Id not found among the loaded rows becomes a new row with that same Id, which is
            // how the lists introduce new blocks.
            if (fileNameComponent == null)
            {
                fileNameComponent = new FileNameComponent()
                {
                    Id = fileNameComponentModel.Id
                };
                context.FileNameComponents.Add(fileNameComponent);
            }

            {
                // The position in the in-use list becomes the stored index: the third model gets
                // DisplayIndex 2, whatever index the model itself carried.
                fileNameComponent.DisplayIndex = i;
                fileNameComponent.DisplayText = fileNameComponentModel.DisplayText;
                fileNameComponent.Token = fileNameComponentModel.Token;
                fileNameComponent.IsPunctuation = fileNameComponentModel.IsPunctuation;
                fileNameComponent.InUse = true;
            }
        }

        await context.SaveChangesAsync();

        // An Id present in both lists is handled here last, so it ends up unused with index -1.
        foreach (var fileNameComponentModel in notInUseFileNameComponentModels)
        {
            var fileNameComponent =
                fileNameComponents.FirstOrDefault(p => p.Id == fileNameComponentModel.Id);
            if (fileNameComponent == null)
            {
                fileNameComponent = new FileNameComponent()
                {
                    Id = fileNameComponentModel.Id
                };
                context.FileNameComponents.Add(fileNameComponent);
            }

            {
                // -1 marks a block with no position in the name.
                fileNameComponent.DisplayIndex = -1;
                fileNameComponent.DisplayText = fileNameComponentModel.DisplayText;
                fileNameComponent.Token = fileNameComponentModel.Token;
                fileNameComponent.IsPunctuation = fileNameComponentModel.IsPunctuation;
                fileNameComponent.InUse = false;
            }
        }

        // Each of the three saves commits separately, so a failure here leaves the deletions and
        // in-use updates already stored.
        await context.SaveChangesAsync();
    }

    /// <inheritdoc />
    public async Task AddFileNameComponentIfNotExistsAsync(string componentName)
    {
        using (var context = await _contextFactory.CreateDbContextAsync())
        {
            // Existence is checked by DisplayText only, so a name that matches any existing block,
            // used or unused, adds nothing.
            bool componentExists = await context.FileNameComponents
                .AnyAsync(c => c.DisplayText == componentName);
            if (!componentExists)
            {
                // New blocks start in the unused pool with no position; the token wraps the name
                // in angle brackets, e.g. Part becomes <Part>.
                context.FileNameComponents.Add(new FileNameComponent()
                {
                    Id = Guid.NewGuid(),
                    DisplayText = componentName,
                    Token = $"<{componentName}>",
                    DisplayIndex = -1,
                    IsPunctuation = false,
                    InUse = false
                });
                await context.SaveChangesAsync();
            }
        }
    }
}
