/*
 * Saves and reads canvas templates for the editor, using a short-lived database context from
 * _contextFactory for each call. SaveCanvasTemplatesAsync treats the given models as the complete
 * set. It bulk-deletes any template, and any template-bound canvas object, that is not in that
 * set. It then inserts or updates each template and passes its objects, split by model type, to
 * per-type helpers that share the same context. The read methods project entities straight into
 * models, and a pure helper collects the angle-bracketed names used in work-details text
 * templates.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace rallezo.Services.Canvas;

public partial class EditorService : IEditorService
{
    public async Task SaveCanvasTemplatesAsync(IEnumerable<CanvasTemplateModel> canvasTemplateModels)
    {
        using var context = _contextFactory.CreateDbContext();

        //First remove all CanvasObjects that are not in the canvasTemplateModels
        var canvasTemplateIds = canvasTemplateModels.Select(ct => (Guid?)ct.Id).ToList();
        // ExecuteDeleteAsync runs directly in the database and skips the change tracker. The ids
        // are cast to Guid? so they can be compared with the nullable TemplateId. For example,
        // with models A and B, an object on template C is deleted, while an object whose
        // TemplateId is null is kept. An empty input deletes every template-bound object and every
        // template.
        await context.CanvasObjects.Where(co => !canvasTemplateIds.Contains(co.TemplateId) 
                                                && co.TemplateId != null)
                                    .ExecuteDeleteAsync();

        //Doing the same that was done above for CanvasObjects, but this time for CanvasTemplates
        await context.CanvasTemplates.Where(ct => !canvasTemplateIds.Contains(ct.Id))
                                     .ExecuteDeleteAsync();

        // Loaded after the bulk deletes, so only the surviving templates are tracked. Each model
        // is then matched against them in memory.
        var canvasTemplates = await context.CanvasTemplates.ToListAsync();
        foreach (var canvasTemplateModel in canvasTemplateModels)
        {
            var canvasTemplate = canvasTemplates.FirstOrDefault(ct => ct.Id == canvasTemplateModel.Id);
            if (canvasTemplate is null)
            {
                // The new entity takes the model's Id so that the object helpers below, which key
                // on canvasTemplateModel.Id, point at this row.
                canvasTemplate = new CanvasTemplate { Id = canvasTemplateModel.Id };
                context.CanvasTemplates.Add(canvasTemplate);
            }

            canvasTemplate.IsMandatory = canvasTemplateModel.IsMandatory;
            canvasTemplate.IsInUse = canvasTemplateModel.IsInUse;
            canvasTemplate.CanAddRemoveObjects = canvasTemplateModel.CanAddRemoveObjects;
            canvasTemplate.DisplayIndex = canvasTemplateModel.DisplayIndex;
            canvasTemplate.DisplayName = canvasTemplateModel.DisplayName;
            canvasTemplate.IsEditable = canvasTemplateModel.IsEditable;
            canvasTemplate.Type = canvasTemplateModel.Type;
                    
            // Only the foreign key is set. A model without a TemplateType clears the link.
            canvasTemplate.TemplateTypeId = canvasTemplateModel.TemplateType?.Id;
            
            // Saved once per template, before its objects are written, so the template row exists
            // when the helpers store objects that reference its Id.
            await context.SaveChangesAsync();

            // Each helper receives only the models of its own type, selected by an is-check and
            // cast. Objects of any other model type are not passed to these six helpers.
            await UpdateOrCreateImageCanvasObjectsAsync(context, canvasTemplateModel.CanvasObjects
                            .Where(com => com is ImageCanvasObjectModel)
                            .Select(com => (ImageCanvasObjectModel)com), canvasTemplateModel.Id);

            await UpdateOrCreateTextCanvasObjectsAsync(context, canvasTemplateModel.CanvasObjects
                            .Where(com => com is TextCanvasObjectModel)
                            .Select(com => (TextCanvasObjectModel)com), canvasTemplateModel.Id);

            await UpdateOrCreatePartInstrumentsCanvasObjectsAsync(context, canvasTemplateModel.CanvasObjects
                            .Where(com => com is PartInstrumentsCanvasObjectModel)
                            .Select(com => (PartInstrumentsCanvasObjectModel)com), canvasTemplateModel.Id);

            await UpdateOrCreatePartNumbersCanvasObjectsAsync(context, canvasTemplateModel.CanvasObjects
                            .Where(com => com is PartNumbersCanvasObjectModel)
                            .Select(com => (PartNumbersCanvasObjectModel)com), canvasTemplateModel.Id);
                                        
            await UpdateOrCreateWorkDetailsCanvasObjectsAsync(context, canvasTemplateModel.CanvasObjects
                            .Where(com => com is WorkDetailsCanvasObjectModel)
                            .Select(com => (WorkDetailsCanvasObjectModel)com), canvasTemplateModel.Id);

            await UpdateOrCreateRectangleCanvasObjectsAsync(context, canvasTemplateModel.CanvasObjects
                            .Where(com => com is RectangleCanvasObjectModel)
                            .Select(com => (RectangleCanvasObjectModel)com), canvasTemplateModel.Id);
        }
    }

    /// <summary>
    /// Returns null when no template has this id. AsSplitQuery loads the CanvasObjects collection
    /// in a separate SQL query instead of one joined query. Each object is converted by
    /// CanvasObjectModel.FromEntity.
    /// </summary>
    public async Task<CanvasTemplateModel> GetCanvasTemplateModelByIdAsync(Guid id)
    {
        await using var context = _contextFactory.CreateDbContext();

        return await context.CanvasTemplates.Where(ct => ct.Id == id)
                                            .Select(ct => new CanvasTemplateModel {
                                                Id = ct.Id,
                                                DisplayIndex = ct.DisplayIndex,
                                                DisplayName = ct.DisplayName,
                                                IsMandatory = ct.IsMandatory,
                                                IsInUse = ct.IsInUse,
                                                CanAddRemoveObjects = ct.CanAddRemoveObjects,
                                                IsEditable = ct.IsEditable,
                                                Type = ct.Type,
                                                TemplateType = ct.TemplateType != null 
                                                                ? new CanvasTemplateTypeModel {
                                                                    Name = ct.TemplateType.Name,
                                                                    Id = ct.TemplateType.Id
                                                                }
                                                                : null,
                                                CanvasObjects = ct.CanvasObjects.Select(co => CanvasObjectModel.FromEntity(co))
                                            }).AsSplitQuery().FirstOrDefaultAsync();
    }


    /// <summary>
    /// Returns every template type as an array, in the order the database yields them.
    /// </summary>
    public async Task<IEnumerable<CanvasTemplateTypeModel>> GetCanvasTemplateTypesAsync()
    {
        await using var context = _contextFactory.CreateDbContext();
        return await context.CanvasTemplateTypes.Select(ct => new CanvasTemplateTypeModel {
                                                        Id = ct.Id,
                                                        Name = ct.Name
                                                    })
                                                    .ToArrayAsync();
    }

    /// <summary>
    /// For the WorkDetailsCanvasObjectModel objects of a canvas template,
    /// this function returns a list of strings which contains all substrings of their
    /// text templates that are enclosed in "&lt;" and "&gt;".
    /// For example: If a text template is "This work is done by &lt;WorkProviderNames&gt;, writes
    ///     &lt;WorkComponentDesignation2&gt;"
    /// the output will contain the items { "WorkProviderNames", "WorkComponentDesignation2" }
    /// </summary>
    public List<string> GetWorkComponentsUsedForCanvasTemplate(CanvasTemplateModel canvasTemplateModel)
    {
        // Names are appended in object order and then match order. Duplicates are not removed, so
        // a name used twice appears twice.
        var workComponentsForCanvasTemplate = new List<string>();
        foreach (var canvasObjectModel in canvasTemplateModel.CanvasObjects)
        {
            // Objects of every other model type contribute nothing.
            if (canvasObjectModel is not WorkDetailsCanvasObjectModel workComponentModel)
                continue;
            workComponentsForCanvasTemplate.AddRange(ExtractEnclosedStrings(workComponentModel.TextTemplate));
        }

        return workComponentsForCanvasTemplate;
    }
    
    /// <summary>
    /// The pattern needs at least one character between the brackets, none of which is "&gt;". So
    /// "&lt;&gt;" yields nothing, and "&lt;a&lt;b&gt;" yields "a&lt;b". Regex.Matches throws
    /// ArgumentNullException on a null input.
    /// </summary>
    private static List<string> ExtractEnclosedStrings(string input)
    {
        List<string> enclosedStrings = [];
        // Define the regular expression pattern
        var pattern = @"<([^>]+)>";

        // Use Regex.Matches to find all matches in the input string
        var matches = Regex.Matches(input, pattern);

        // Extract and return the values of each match
        foreach (Match match in matches)
        {
            // Group 1 is the captured text inside the brackets, without the brackets themselves.
            enclosedStrings.Add(match.Groups[1].Value);
        }
        return enclosedStrings;
    }
}
