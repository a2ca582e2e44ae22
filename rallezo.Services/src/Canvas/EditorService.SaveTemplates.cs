/*
 * Replaces the stored set of canvas templates with the given list, and lists the angle-bracket
 * placeholders used by a template's work-details text. SaveCanvasTemplatesAsync first bulk-deletes
 * the rows whose template ids are missing from the list. It then loads the surviving templates
 * and, for each model, adds the template if it is new, copies its settings and saves. Next it
 * passes each kind of drawn object, with the shared context and the template id, to that kind's
 * own UpdateOrCreate method. GetWorkComponentsUsedForCanvasTemplate sends each work-details text
 * template through ExtractEnclosedStrings.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    public async Task SaveCanvasTemplatesAsync(IEnumerable<CanvasTemplateModel> canvasTemplateModels)
    {
        // One context serves the whole save and is disposed when the method returns, and every
        // UpdateOrCreate call below receives this same instance.
        using var context = _contextFactory.CreateDbContext();

        // The ids are cast to nullable Guid so Contains can compare them with the nullable
        // TemplateId column, and ToList fixes the list that both delete queries send to the
        // database.
        var canvasTemplateIds = canvasTemplateModels.Select(ct => (Guid?)ct.Id).ToList();

        // ExecuteDeleteAsync deletes directly in the database without loading entities, and
        // objects are removed before their templates. With ids {A, B}, an object on template C is
        // deleted, while an object whose TemplateId is null is kept by the second condition.
        await context.CanvasObjects
            .Where(co => !canvasTemplateIds.Contains(co.TemplateId) && co.TemplateId != null)
            .ExecuteDeleteAsync();

        // An empty input list matches every row here, so all templates are deleted.
        await context.CanvasTemplates
            .Where(ct => !canvasTemplateIds.Contains(ct.Id))
            .ExecuteDeleteAsync();

        // Loading happens after the deletes, so only templates still in the list are tracked and
        // matched below.
        var canvasTemplates = await context.CanvasTemplates.ToListAsync();

        foreach (var canvasTemplateModel in canvasTemplateModels)
        {
            var canvasTemplate = canvasTemplates.FirstOrDefault(ct => ct.Id == canvasTemplateModel.Id);
            // A model whose id has no stored row becomes a new template with that same id.
            if (canvasTemplate is null)
            {
                canvasTemplate = new CanvasTemplate
                {
                    Id = canvasTemplateModel.Id
                };

                context.CanvasTemplates.Add(canvasTemplate);
            }

            canvasTemplate.IsMandatory = canvasTemplateModel.IsMandatory;
            canvasTemplate.IsInUse = canvasTemplateModel.IsInUse;
            canvasTemplate.CanAddRemoveObjects = canvasTemplateModel.CanAddRemoveObjects;
            canvasTemplate.DisplayIndex = canvasTemplateModel.DisplayIndex;
            canvasTemplate.DisplayName = canvasTemplateModel.DisplayName;
            canvasTemplate.IsEditable = canvasTemplateModel.IsEditable;
            canvasTemplate.Type = canvasTemplateModel.Type;
            // A model without a TemplateType stores a null TemplateTypeId.
            canvasTemplate.TemplateTypeId = canvasTemplateModel.TemplateType?.Id;

            // Saving here, once per template, writes a newly added template before its objects are
            // written under its id.
            await context.SaveChangesAsync();

            // Each object kind is filtered with is and then cast with as, so the cast never yields
            // null. The calls run one after another on the shared context.
            await UpdateOrCreateImageCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is ImageCanvasObjectModel)
                    .Select(com => com as ImageCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreateTextCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is TextCanvasObjectModel)
                    .Select(com => com as TextCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreatePartInstrumentsCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is PartInstrumentsCanvasObjectModel)
                    .Select(com => com as PartInstrumentsCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreatePartNumbersCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is PartNumbersCanvasObjectModel)
                    .Select(com => com as PartNumbersCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreatePageNumbersCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is PageNumbersCanvasObjectModel)
                    .Select(com => com as PageNumbersCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreateWorkDetailsCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is WorkDetailsCanvasObjectModel)
                    .Select(com => com as WorkDetailsCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreateRectangleCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is RectangleCanvasObjectModel)
                    .Select(com => com as RectangleCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreateOvalCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is OvalCanvasObjectModel)
                    .Select(com => com as OvalCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreateLineCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is LineCanvasObjectModel)
                    .Select(com => com as LineCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreateFreeformCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is FreeformCanvasObjectModel)
                    .Select(com => com as FreeformCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreateFreeformLineCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is FreeformLineCanvasObjectModel)
                    .Select(com => com as FreeformLineCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreateCutCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is CutCanvasObjectModel)
                    .Select(com => com as CutCanvasObjectModel), canvasTemplateModel.Id);

            await UpdateOrCreateExcerptCanvasObjectsAsync(context,
                canvasTemplateModel.CanvasObjects.Where(com => com is ExcerptCanvasObjectModel)
                    .Select(com => com as ExcerptCanvasObjectModel), canvasTemplateModel.Id);
        }
    }
    
    /// <summary>
    /// Placeholders are returned in object order, and duplicates are not removed. Two work-details
    /// objects that both use &lt;Title&gt; give "Title" twice.
    /// </summary>
    public List<string> GetWorkComponentsUsedForCanvasTemplate(CanvasTemplateModel canvasTemplateModel)
    {
        var result = new List<string>();

        foreach (var canvasObjectModel in canvasTemplateModel.CanvasObjects)
        {
            // Only work-details objects carry a text template, so every other object kind adds
            // nothing.
            if (canvasObjectModel is not WorkDetailsCanvasObjectModel workDetailsCanvasObjectModel)
                continue;
            
            result.AddRange(ExtractEnclosedStrings(workDetailsCanvasObjectModel.TextTemplate));
        }
        
        return result;
    }
    
    /// <summary>
    /// A null input makes Regex.Matches throw an ArgumentNullException, and text without brackets
    /// returns an empty list.
    /// </summary>
    private static List<string> ExtractEnclosedStrings(string input)
    {
        List<string> result = new List<string>();

        // Regular expression to match strings between < and >
        string pattern = @"<([^>]+)>";

        // Find matches
        MatchCollection matches = Regex.Matches(input, pattern);

        // Add matched strings to the result list
        foreach (Match match in matches)
        {
            // Group 1 holds the text between the brackets without them. "<Title> by <Composer>"
            // gives "Title" and "Composer", and "<>" gives nothing because at least one character
            // is required. "<a<b>" gives "a<b" because only '>' ends a match.
            result.Add(match.Groups[1].Value);
        }

        return result;
    }
}
