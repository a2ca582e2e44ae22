/*
 * Compares the page templates, template types and canvas objects in an imported settings package
 * with the local database, then writes them into it. PlanAsync reads untracked snapshots of all
 * three tables and matches package entries to local rows by Id. It returns plan items for
 * additions, field changes, unchanged rows and retained rows, plus error issues for conflicts, and
 * it never changes the database. ApplyAsync loads tracked rows and upserts template types first so
 * that templates can reference them. It then upserts each template, deletes that template's local
 * objects that are absent from the package, and upserts the package objects. Both paths filter
 * templates through Importable and share the type-matching helpers, so the conflicts the preview
 * reports as errors are the same ones that make ApplyAsync throw.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Settings;
using rallezo.Services.SettingsExchange.Models;
using rallezo.Services.TextAndNumbering;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>Imports shared template types, pages and all associated canvas objects.</summary>
public sealed class PageTemplateImportHandler : ISettingsImportHandler
{
    /// <summary>
    /// Every plan item built by the helper methods below carries this value, so all items from this
    /// handler belong to the page-template domain.
    /// </summary>
    public SettingsPackageContentType Domain => SettingsPackageContentType.PageTemplates;
    public int Order => 700;

    /// <summary>
    /// Builds the preview from in-memory snapshots only, and no entity is tracked or changed. Items
    /// come in a fixed sequence: package template types, then local-only types, then for each
    /// importable template its own item followed by its objects' items, and finally local-only
    /// templates. A null PageTemplates section yields an empty plan with no errors.
    /// </summary>
    public async Task<SettingsImportDomainPlan> PlanAsync(SettingsImportPlanningContext context, CancellationToken cancellationToken = default)
    {
        var imported = context.Package.Contents.PageTemplates;
        // A package without this section means there is nothing to import for this domain. It does
        // not mean that local templates are removed.
        if (imported == null)
        {
            return new SettingsImportDomainPlan { Domain = Domain, Items = [] };
        }

        // AsNoTracking keeps these reads out of the change tracker, so planning leaves no tracked
        // entities in the context.
        var localTemplateTypes = await context.DbContext.CanvasTemplateTypes.AsNoTracking().ToArrayAsync(cancellationToken);
        var localTemplates = await context.DbContext.CanvasTemplates.AsNoTracking().ToArrayAsync(cancellationToken);
        // All canvas objects are loaded, not just those on imported templates. An imported object
        // Id may already exist under another template, and it has to be found to report that
        // conflict.
        var localCanvasObjects = await context.DbContext.CanvasObjects.AsNoTracking().ToArrayAsync(cancellationToken);
        var items = new List<SettingsImportPlanItem>();
        var errors = new List<SettingsImportIssue>();
        var importedTemplateTypeIds = imported.TemplateTypes.Select(type => type.Id).ToHashSet();
        // Union of local and package type Ids. A template may reference a type that exists only
        // locally or only in the package, and either resolves. This matches what ApplyAsync sees
        // after it has added the package types.
        var knownTemplateTypeIds = localTemplateTypes.Select(type => type.Id).Concat(importedTemplateTypeIds).ToHashSet();

        foreach (var importedType in imported.TemplateTypes)
        {
            // Types are matched by Id only, so a type with the same name but a different Id is
            // planned as new.
            var localType = localTemplateTypes.FirstOrDefault(type => type.Id == importedType.Id);
            if (localType == null)
            {
                AddPlanItem(
                    items,
                    SettingsImportAction.Create,
                    "SettingsImportPlanTemplateTypeWillBeAdded",
                    importedType.Name);
            }
            else if (!string.Equals(localType.Name, importedType.Name, StringComparison.Ordinal))
            {
                // A same-Id type whose name differs under ordinal comparison, including a
                // case-only difference, becomes an Update with a single Name change. The
                // description uses the current local name. For example, local "Cover" renamed to
                // "Title" in the package is described under "Cover" with old value "Cover" and new
                // value "Title".
                items.Add(new SettingsImportPlanItem
                {
                    Domain = Domain,
                    Action = SettingsImportAction.Update,
                    DescriptionKey = "SettingsImportPlanTemplateTypeWillChange",
                    DescriptionParameters = [localType.Name],
                    FieldChanges =
                    [
                        new SettingsImportFieldChange
                        {
                            LabelKey = "Name",
                            OldValue = localType.Name,
                            NewValue = importedType.Name
                        }
                    ]
                });
            }
            else
            {
                AddPlanItem(
                    items,
                    SettingsImportAction.Unchanged,
                    "SettingsImportPlanTemplateTypeUnchanged",
                    importedType.Name);
            }
        }

        // Local types that the package lacks are reported as Retain, because ApplyAsync only adds
        // or renames template types and never deletes them.
        foreach (var localType in localTemplateTypes.Where(type => !importedTemplateTypeIds.Contains(type.Id)))
        {
            AddPlanItem(
                items,
                SettingsImportAction.Retain,
                "SettingsImportPlanTemplateTypeRetained",
                localType.Name);
        }

        // Importable drops the templates with the CutCanvasTemplateId and ExcerptCanvasTemplateId
        // Ids and strips marked-range objects, so neither appears in the preview. A local copy of
        // one of those two templates therefore appears among the retained templates in the final
        // loop.
        var importedTemplateIds = Importable(imported.Templates)
            .Select(template => template.Id).ToHashSet();
        // Collects object Ids across every template in the package, so the same Id is caught
        // whether it is reused in two templates or repeated within one.
        var importedCanvasObjectIds = new HashSet<Guid>();

        foreach (var importedTemplate in Importable(imported.Templates))
        {
            // A template whose type Id resolves neither locally nor in the package becomes an
            // error and is skipped entirely, so none of its objects get plan items or duplicate
            // checks. A null TemplateTypeId means no type and passes this check.
            if (importedTemplate.TemplateTypeId is { } typeId && !knownTemplateTypeIds.Contains(typeId))
            {
                errors.Add(new SettingsImportIssue
                {
                    Severity = SettingsImportIssueSeverity.Error,
                    MessageKey = "SettingsImportTemplateReferencesMissingType",
                    MessageParameters = [importedTemplate.DisplayName]
                });
                continue;
            }

            var localTemplate = localTemplates.FirstOrDefault(template => template.Id == importedTemplate.Id);
            if (localTemplate == null)
            {
                AddNamedPlanItem(
                    items,
                    SettingsImportAction.Create,
                    "SettingsImportPlanTemplateWillBeAdded",
                    importedTemplate.DisplayName);
            }
            else
            {
                // For an existing template, the item is an Update when at least one field differs
                // and Unchanged otherwise. The field list is attached in both cases and is empty
                // for Unchanged.
                var fieldChanges = GetTemplateFieldChanges(
                    localTemplate,
                    importedTemplate,
                    localTemplateTypes,
                    imported.TemplateTypes);
                items.Add(new SettingsImportPlanItem
                {
                    Domain = Domain,
                    Action = fieldChanges.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                    DescriptionKey = fieldChanges.Count > 0
                        ? "SettingsImportPlanTemplateWillChange"
                        : "SettingsImportPlanTemplateUnchanged",
                    DescriptionParameters = [localTemplate.DisplayName],
                    LiteralParameters = true,
                    FieldChanges = fieldChanges
                });
            }

            // Ids of this template's package objects, with marked-range objects already removed.
            // It is used below to find the local objects that the import will delete.
            var importedObjectIdsForTemplate = importedTemplate.CanvasObjects.Select(canvasObject => canvasObject.Id).ToHashSet();
            foreach (var importedObject in importedTemplate.CanvasObjects)
            {
                // HashSet.Add returns false for an Id already seen anywhere in the package. The
                // first occurrence is planned normally, and each later one only adds an error and
                // gets no plan item. ApplyAsync throws on the same condition.
                if (!importedCanvasObjectIds.Add(importedObject.Id))
                {
                    errors.Add(new SettingsImportIssue
                    {
                        Severity = SettingsImportIssueSeverity.Error,
                        MessageKey = "SettingsImportDuplicateCanvasObject",
                        MessageParameters = [importedTemplate.DisplayName]
                    });
                    continue;
                }

                var localObject = localCanvasObjects.FirstOrDefault(canvasObject => canvasObject.Id == importedObject.Id);
                // Translation key for the object's kind, for example "CanvasObjectText". A kind
                // that is not mapped gives "Unknown".
                var objectTypeKey = GetCanvasObjectTypeKey(importedObject);
                if (localObject == null)
                {
                    AddCanvasObjectPlanItem(
                        items,
                        SettingsImportAction.Create,
                        "SettingsImportPlanCanvasObjectWillBeAdded",
                        importedTemplate.DisplayName,
                        objectTypeKey);
                }
                else if (!CanvasObjectTypeMatches(localObject, importedObject))
                {
                    // The Id exists locally as a different object kind. This is reported as an
                    // error with no plan item, because ImportCanvasObject refuses to change an
                    // object's kind and would throw.
                    errors.Add(new SettingsImportIssue
                    {
                        Severity = SettingsImportIssueSeverity.Error,
                        MessageKey = "SettingsImportCanvasObjectTypeMismatch",
                        MessageParameters = [importedTemplate.DisplayName, objectTypeKey]
                    });
                }
                else if (localObject.TemplateId is { } existingTemplateId && existingTemplateId != importedTemplate.Id)
                {
                    // The Id belongs to another local template. A null local TemplateId is not a
                    // conflict: such an object is adopted by this template, and
                    // GetCanvasObjectFieldChanges reports it as a template change.
                    errors.Add(new SettingsImportIssue
                    {
                        Severity = SettingsImportIssueSeverity.Error,
                        MessageKey = "SettingsImportCanvasObjectBelongsToDifferentTemplate",
                        MessageParameters = [importedTemplate.DisplayName, objectTypeKey]
                    });
                }
                else
                {
                    // This branch is reached only when the kinds match and the local object is
                    // either unowned or already on this template.
                    var objectFieldChanges = GetCanvasObjectFieldChanges(
                        localObject,
                        importedObject,
                        importedTemplate.Id,
                        importedTemplate.DisplayName);
                    AddCanvasObjectPlanItem(
                        items,
                        objectFieldChanges.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                        objectFieldChanges.Count > 0
                            ? "SettingsImportPlanCanvasObjectWillChange"
                            : "SettingsImportPlanCanvasObjectUnchanged",
                        importedTemplate.DisplayName,
                        objectTypeKey,
                        objectFieldChanges);
                }
            }

            // Local objects on this template whose Ids are missing from the package are listed as
            // deletions, matching the removal step in ApplyAsync. Only this template's objects are
            // considered, so objects on templates that the package omits stay untouched.
            foreach (var localObject in localCanvasObjects
                         .Where(canvasObject => canvasObject.TemplateId == importedTemplate.Id)
                         .Where(canvasObject => !importedObjectIdsForTemplate.Contains(canvasObject.Id)))
            {
                AddCanvasObjectPlanItem(
                    items,
                    SettingsImportAction.Delete,
                    "SettingsImportPlanCanvasObjectWillBeRemoved",
                    importedTemplate.DisplayName,
                    GetCanvasObjectTypeKey(localObject));
            }
        }

        // Local templates outside the importable set are kept, because ApplyAsync never deletes
        // templates. This includes any local copies of the two templates that Importable filters
        // out.
        foreach (var localTemplate in localTemplates.Where(template => !importedTemplateIds.Contains(template.Id)))
        {
            AddNamedPlanItem(
                items,
                SettingsImportAction.Retain,
                "SettingsImportPlanTemplateRetained",
                localTemplate.DisplayName);
        }

        // Conflicts travel as Errors next to the items, and planning itself never throws for them.
        return new SettingsImportDomainPlan { Domain = Domain, Items = items, Errors = errors };
    }

    /// <summary>
    /// Mutates tracked entities in context.DbContext and never calls SaveChanges, so nothing in
    /// this method persists the edits. If an exception is thrown partway, the edits already made to
    /// types and earlier templates remain tracked in the context.
    /// </summary>
    public async Task ApplyAsync(SettingsImportContext context, CancellationToken cancellationToken = default)
    {
        var imported = context.Package.Contents.PageTemplates;
        if (imported == null)
        {
            return;
        }

        // Loaded with tracking, unlike in PlanAsync, so the property assignments below are seen by
        // the change tracker.
        var localTemplateTypes = await context.DbContext.CanvasTemplateTypes.ToListAsync(cancellationToken);
        foreach (var importedType in imported.TemplateTypes)
        {
            var localType = localTemplateTypes.FirstOrDefault(type => type.Id == importedType.Id);
            if (localType == null)
            {
                // A new type keeps the package Id, so templates that reference that Id link to it.
                localType = new CanvasTemplateType { Id = importedType.Id, Name = importedType.Name };
                context.DbContext.CanvasTemplateTypes.Add(localType);
                // Added to the list as well, so the template-type check below also finds types
                // created in this same pass.
                localTemplateTypes.Add(localType);
            }
            else
            {
                // An existing type takes the package name unconditionally, even when the name is
                // already equal.
                localType.Name = importedType.Name;
            }
        }

        // Templates and objects are loaded after the type loop. Both lists are kept in step with
        // every add and remove below, so later lookups see the changes made in this pass.
        var localTemplates = await context.DbContext.CanvasTemplates.ToListAsync(cancellationToken);
        var localCanvasObjects = await context.DbContext.CanvasObjects.ToListAsync(cancellationToken);
        // Spans all templates in the package, like importedCanvasObjectIds in PlanAsync.
        var importedObjectIds = new HashSet<Guid>();

        foreach (var importedTemplate in Importable(imported.Templates))
        {
            // Same rule as the planning error: a non-null type Id must exist, now counting the
            // types added above. Here a failure aborts the whole import instead of skipping one
            // template.
            if (importedTemplate.TemplateTypeId is { } typeId &&
                !localTemplateTypes.Any(type => type.Id == typeId))
            {
                throw new InvalidDataException(
                    $"Template '{importedTemplate.DisplayName}' references template type '{typeId}', which could not be resolved.");
            }

            var localTemplate = localTemplates.FirstOrDefault(template => template.Id == importedTemplate.Id);
            if (localTemplate == null)
            {
                // Created with the package Id. All other fields are filled by the shared
                // assignments that follow, so new and existing templates end up with the package
                // values.
                localTemplate = new CanvasTemplate { Id = importedTemplate.Id };
                context.DbContext.CanvasTemplates.Add(localTemplate);
                localTemplates.Add(localTemplate);
            }

            localTemplate.DisplayName = importedTemplate.DisplayName;
            localTemplate.DisplayIndex = importedTemplate.DisplayIndex;
            localTemplate.IsMandatory = importedTemplate.IsMandatory;
            localTemplate.IsInUse = importedTemplate.IsInUse;
            localTemplate.CanAddRemoveObjects = importedTemplate.CanAddRemoveObjects;
            localTemplate.IsEditable = importedTemplate.IsEditable;
            localTemplate.Type = importedTemplate.Type;
            localTemplate.TemplateTypeId = importedTemplate.TemplateTypeId;

            var importedObjectIdsForTemplate = importedTemplate.CanvasObjects.Select(canvasObject => canvasObject.Id).ToHashSet();
            foreach (var importedObject in importedTemplate.CanvasObjects)
            {
                // Every object of this template is checked for duplicates before any of its
                // objects are removed or changed, so a duplicate stops the import before this
                // template's deletions. Duplicates of Ids from earlier templates are caught too,
                // because the set spans the package.
                if (!importedObjectIds.Add(importedObject.Id))
                {
                    throw new InvalidDataException(
                        $"Canvas object '{importedObject.Id}' appears more than once in the imported settings package.");
                }
            }

            // ToArray materializes the selection before the list is modified below. Removing items
            // from the source while the deferred query is still being enumerated would otherwise
            // fail.
            var localObjectsToRemove = localCanvasObjects
                .Where(canvasObject => canvasObject.TemplateId == localTemplate.Id &&
                                       !importedObjectIdsForTemplate.Contains(canvasObject.Id))
                .ToArray();
            context.DbContext.CanvasObjects.RemoveRange(localObjectsToRemove);
            // Keeps the in-memory list matching what will remain, because templates processed
            // later look up objects in this list by Id.
            foreach (var removedObject in localObjectsToRemove)
            {
                localCanvasObjects.Remove(removedObject);
            }

            foreach (var importedObject in importedTemplate.CanvasObjects)
            {
                // Objects are imported in package order. Each call finds, creates or rejects one
                // object against the shared list.
                ImportCanvasObject(context, importedObject, importedTemplate.Id, localCanvasObjects);
            }
        }
    }

    /// <summary>
    /// Compares a local template with its package entry field by field, and each AddChange call
    /// contributes an entry only when the values differ. Boolean and page-type values are emitted
    /// as translation keys such as "Yes", "No" or "NewPage" and are flagged for translation.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetTemplateFieldChanges(
        CanvasTemplate local,
        CanvasTemplateDto imported,
        IEnumerable<CanvasTemplateType> localTypes,
        IEnumerable<CanvasTemplateTypeDto> importedTypes)
    {
        var changes = new List<SettingsImportFieldChange>();
        AddChange(changes, "TemplateDisplayName", local.DisplayName, imported.DisplayName, value => value);
        // Example: DisplayIndex 3 locally and 5 in the package gives DisplayOrder with old value
        // "3" and new value "5". Invariant culture keeps the digits free of culture-specific
        // formatting.
        AddChange(changes, "DisplayOrder", local.DisplayIndex, imported.DisplayIndex,
            value => value.ToString(CultureInfo.InvariantCulture), isPreformatted: true);
        AddChange(changes, "Mandatory", local.IsMandatory, imported.IsMandatory, FormatBoolean, translateValues: true);
        AddChange(changes, "Show", local.IsInUse, imported.IsInUse, FormatBoolean, translateValues: true);
        AddChange(changes, "CanAddRemoveObjects", local.CanAddRemoveObjects, imported.CanAddRemoveObjects, FormatBoolean,
            translateValues: true);
        AddChange(changes, "Editable", local.IsEditable, imported.IsEditable, FormatBoolean, translateValues: true);
        AddChange(changes, "TemplatePageType", local.Type, imported.Type, GetPageTypeTranslationKey, translateValues: true);

        // Compared by Id rather than by name, so renaming a type shows on that type's own plan
        // item and not here. The names are looked up only for display.
        if (local.TemplateTypeId != imported.TemplateTypeId)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "TemplateType",
                OldValue = GetTemplateTypeName(local.TemplateTypeId, localTypes, importedTypes, preferImported: false),
                NewValue = GetTemplateTypeName(imported.TemplateTypeId, localTypes, importedTypes, preferImported: true)
            });
        }

        return changes;
    }

    /// <summary>
    /// Field-level diff for one object pair whose kinds already match. PlanAsync calls it only
    /// after CanvasObjectTypeMatches succeeds, so the default branch below is not reached from
    /// there. Shared position and scope fields come first, then the kind-specific fields chosen by
    /// the tuple switch.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetCanvasObjectFieldChanges(
        CanvasObject local,
        CanvasObjectModel imported,
        Guid targetTemplateId,
        string targetTemplateName)
    {
        var changes = new List<SettingsImportFieldChange>();
        // From PlanAsync this is reached only when the local TemplateId is null, because a
        // different non-null owner is reported as an error first. OldValue is then null and
        // NewValue is the template's display name.
        if (local.TemplateId != targetTemplateId)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "CanvasObjectTemplate",
                OldValue = local.TemplateId?.ToString(),
                NewValue = targetTemplateName
            });
        }

        // Example: RelativeXMm 12.5 locally against 20 in the package gives "12.5 mm" and "20 mm".
        AddChange(changes, "RelativeXPosition", local.RelativeXMm, imported.RelativeXMillimeters, FormatMillimeters);
        AddChange(changes, "RelativeYPosition", local.RelativeYMm, imported.RelativeYMillimeters, FormatMillimeters);
        // Enum values are passed as their member names and marked for translation, so each member
        // name serves as a translation key.
        AddChange(changes, "PageLocation", local.PositionAnchor, imported.PositionAnchor, value => value.ToString(),
            translateValues: true);
        AddChange(changes, "CanvasDisplayOn", local.PagesToAddTo, imported.PagesToAddTo, value => value.ToString(),
            translateValues: true);
        AddChange(changes, "Scope", local.FileScope, imported.FileScope, value => value.ToString(), translateValues: true);
        AddChange(changes, "IsButtonDefault", local.IsButtonDefault, imported.IsButtonDefault, FormatBoolean,
            translateValues: true);

        // Switching on the tuple pairs each entity kind with its matching model kind. Each case
        // adds only the fields that kind stores.
        switch ((local, imported))
        {
            case (TextCanvasObject textObject, TextCanvasObjectModel textModel):
                AddTextFormattingChanges(changes, textObject, textModel);
                AddChange(changes, "CanvasObjectText", textObject.Text, textModel.Text, value => value);
                break;
            case (PartInstrumentsCanvasObject partInstrumentsObject, PartInstrumentsCanvasObjectModel partInstrumentsModel):
                AddTextFormattingChanges(changes, partInstrumentsObject, partInstrumentsModel);
                break;
            case (PartNumbersCanvasObject partNumbersObject, PartNumbersCanvasObjectModel partNumbersModel):
                AddTextFormattingChanges(changes, partNumbersObject, partNumbersModel);
                AddChange(changes, "TotalStyle", partNumbersObject.TotalStyle, partNumbersModel.TotalStyle,
                    value => value.ToString(), translateValues: true);
                AddChange(changes, "UseDeskNumbers", partNumbersObject.IsDeskNumber, partNumbersModel.IsDeskNumber,
                    FormatBoolean, translateValues: true);
                AddChange(changes, "FractionBarVisibility", partNumbersObject.FractionBarDisplayType,
                    partNumbersModel.FractionBarDisplayType, value => value.ToString(), translateValues: true);
                break;
            case (PageNumbersCanvasObject pageNumbersObject, PageNumbersCanvasObjectModel pageNumbersModel):
                AddTextFormattingChanges(changes, pageNumbersObject, pageNumbersModel);
                AddChange(changes, "Prefix", pageNumbersObject.Prefix, pageNumbersModel.Prefix, value => value);
                AddChange(changes, "Suffix", pageNumbersObject.Suffix, pageNumbersModel.Suffix, value => value);
                AddChange(changes, "SkipLastPage", pageNumbersObject.SkipLastPage, pageNumbersModel.SkipLastPage,
                    FormatBoolean, translateValues: true);
                AddChange(changes, "MirrorOnEvenPages", pageNumbersObject.MirrorOnEvenPages,
                    pageNumbersModel.MirrorOnEvenPages, FormatBoolean, translateValues: true);
                AddChange(changes, "UseFoldoutSubNumbering", pageNumbersObject.UseFoldoutSubNumbering,
                    pageNumbersModel.UseFoldoutSubNumbering, FormatBoolean, translateValues: true);
                AddChange(changes, "FoldoutSubNumberStyle", pageNumbersObject.FoldoutSubNumberStyle,
                    pageNumbersModel.FoldoutSubNumberStyle, value => value.ToString(), translateValues: true);
                AddChange(changes, "FoldoutSubNumberSeparator", pageNumbersObject.FoldoutSubNumberSeparator,
                    pageNumbersModel.FoldoutSubNumberSeparator, value => value);
                // Both sides go through FormatNumberingSections, so the stored JSON and the
                // package list are compared as sorted display strings. A difference in section
                // order alone therefore produces no change.
                AddChange(changes, "NumberingSections", FormatNumberingSections(
                        PageNumbersCanvasObjectModel.DeserializeSections(pageNumbersObject.NumberingSectionsJson)),
                    FormatNumberingSections(pageNumbersModel.Sections), value => value, isPreformatted: true);
                break;
            case (WorkDetailsCanvasObject workDetailsObject, WorkDetailsCanvasObjectModel workDetailsModel):
                AddTextFormattingChanges(changes, workDetailsObject, workDetailsModel);
                AddChange(changes, "WorkDetailsTextTemplate", workDetailsObject.TextTemplate,
                    workDetailsModel.TextTemplate, value => value);
                break;
            case (ImageCanvasObject imageObject, ImageCanvasObjectModel imageModel):
                AddRectangularChanges(changes, imageObject, imageModel);
                AddChange(changes, "ImageFileName", imageObject.ImageFileName, imageModel.ImageFileName, value => value);
                AddChange(changes, "ImageContentType", imageObject.ImageContentType, imageModel.ImageContentType,
                    value => value);
                // Image bytes are compared by content. The field change shows translation keys
                // instead of the data, with OldValue null when the local image is null or empty.
                if (!ByteArraysEqual(imageObject.ImageData, imageModel.ImageData))
                {
                    changes.Add(new SettingsImportFieldChange
                    {
                        LabelKey = "Image",
                        OldValue = imageObject.ImageData is { Length: > 0 } ? "ExistingImageContent" : null,
                        NewValue = "ImportedImageContent",
                        TranslateValues = true
                    });
                }

                break;
            case (RectangleCanvasObject rectangleObject, RectangleCanvasObjectModel rectangleModel):
                AddRectangularChanges(changes, rectangleObject, rectangleModel);
                AddChange(changes, "FillColor", rectangleObject.FillHexColor, rectangleModel.FillHexColor, value => value);
                AddChange(changes, "OutlineColor", rectangleObject.StrokeHexColor, rectangleModel.StrokeHexColor,
                    value => value);
                AddChange(changes, "OutlineWidth", rectangleObject.StrokeWidth, rectangleModel.StrokeWidth, FormatPoints,
                    isPreformatted: true);
                break;
            case (OvalCanvasObject ovalObject, OvalCanvasObjectModel ovalModel):
                AddRectangularChanges(changes, ovalObject, ovalModel);
                AddChange(changes, "FillColor", ovalObject.FillHexColor, ovalModel.FillHexColor, value => value);
                AddChange(changes, "OutlineColor", ovalObject.StrokeHexColor, ovalModel.StrokeHexColor, value => value);
                AddChange(changes, "OutlineWidth", ovalObject.StrokeWidth, ovalModel.StrokeWidth, FormatPoints,
                    isPreformatted: true);
                AddChange(changes, "IsCircle", ovalObject.IsCircle, ovalModel.IsCircle, FormatBoolean,
                    translateValues: true);
                break;
            case (LineCanvasObject lineObject, LineCanvasObjectModel lineModel):
                AddRectangularChanges(changes, lineObject, lineModel);
                AddChange(changes, "LineColor", lineObject.StrokeHexColor, lineModel.StrokeHexColor, value => value);
                AddChange(changes, "LineWidth", lineObject.StrokeWidth, lineModel.StrokeWidth, FormatPoints,
                    isPreformatted: true);
                AddChange(changes, "LineStartCorner", lineObject.StartCorner, lineModel.StartCorner, value => value.ToString(),
                    translateValues: true);
                AddChange(changes, "LineStyle", lineObject.LineStyle, lineModel.LineStyle, value => value.ToString(),
                    translateValues: true);
                AddChange(changes, "StartArrowHead", lineObject.StartArrowHead, lineModel.StartArrowHead,
                    value => value.ToString(), translateValues: true);
                AddChange(changes, "EndArrowHead", lineObject.EndArrowHead, lineModel.EndArrowHead, value => value.ToString(),
                    translateValues: true);
                break;
            case (FreeformCanvasObject freeformObject, FreeformCanvasObjectModel freeformModel):
                AddRectangularChanges(changes, freeformObject, freeformModel);
                AddChange(changes, "FillColor", freeformObject.FillHexColor, freeformModel.FillHexColor, value => value);
                AddChange(changes, "OutlineColor", freeformObject.StrokeHexColor, freeformModel.StrokeHexColor,
                    value => value);
                AddChange(changes, "OutlineWidth", freeformObject.StrokeWidth, freeformModel.StrokeWidth, FormatPoints,
                    isPreformatted: true);
                // The stored JSON is deserialized and serialized again, which puts it in the same
                // form that ApplyAsync writes from the package outline. Comparing the raw stored
                // text could flag pure formatting differences as changes.
                AddChange(changes, "Outline", FreeformGeometry.Serialize(FreeformGeometry.Deserialize(freeformObject.OutlineJson)),
                    FreeformGeometry.Serialize(freeformModel.Outline), FormatOutline, isPreformatted: true);
                break;
            case (FreeformLineCanvasObject freeformLineObject, FreeformLineCanvasObjectModel freeformLineModel):
                AddRectangularChanges(changes, freeformLineObject, freeformLineModel);
                AddChange(changes, "LineColor", freeformLineObject.StrokeHexColor, freeformLineModel.StrokeHexColor,
                    value => value);
                AddChange(changes, "LineWidth", freeformLineObject.StrokeWidth, freeformLineModel.StrokeWidth, FormatPoints,
                    isPreformatted: true);
                AddChange(changes, "LineStyle", freeformLineObject.LineStyle, freeformLineModel.LineStyle,
                    value => value.ToString(), translateValues: true);
                AddChange(changes, "StartArrowHead", freeformLineObject.StartArrowHead, freeformLineModel.StartArrowHead,
                    value => value.ToString(), translateValues: true);
                AddChange(changes, "EndArrowHead", freeformLineObject.EndArrowHead, freeformLineModel.EndArrowHead,
                    value => value.ToString(), translateValues: true);
                // Same round trip for the line path, matching what ApplyAsync writes to PathJson.
                AddChange(changes, "Line", FreeformLineGeometry.Serialize(FreeformLineGeometry.Deserialize(freeformLineObject.PathJson)),
                    FreeformLineGeometry.Serialize(freeformLineModel.Path), FormatPath, isPreformatted: true);
                break;
            // Reached only for a pair that the cases above do not cover.
            default:
                throw new InvalidDataException($"Canvas object '{imported.Id}' has an unsupported or mismatched type.");
        }

        return changes;
    }

    /// <summary>
    /// Width and height shared by every rectangular kind. Text-formatting kinds reach it through
    /// AddTextFormattingChanges.
    /// </summary>
    private static void AddRectangularChanges(
        ICollection<SettingsImportFieldChange> changes,
        RectangularCanvasObject local,
        RectangularCanvasObjectModel imported)
    {
        AddChange(changes, "Width", local.WidthMm, imported.WidthMillimeters, FormatMillimeters, isPreformatted: true);
        AddChange(changes, "Height", local.HeightMm, imported.HeightMillimeters, FormatMillimeters, isPreformatted: true);
    }

    /// <summary>
    /// Shared diff for the text-based kinds: size, then font, colour, style and alignment.
    /// </summary>
    private static void AddTextFormattingChanges(
        ICollection<SettingsImportFieldChange> changes,
        TextFormattingCanvasObject local,
        TextFormattingCanvasObjectModel imported)
    {
        AddRectangularChanges(changes, local, imported);
        AddChange(changes, "Font", local.Font, imported.Font, value => value);
        // Existing local values may be outside the supported range. Compare the stored value
        // with the size that applying the import will actually persist, otherwise the preview reports no
        // difference even though the imported value replaces the local one.
        AddChange(changes, "FontSize", local.FontSize, imported.FontSize,
            FormatNumber, isPreformatted: true);
        AddChange(changes, "FontColor", local.FontHexColor, imported.HexColor, value => value);
        AddChange(changes, "Bold", local.IsBold, imported.IsBold, FormatBoolean, translateValues: true);
        AddChange(changes, "Italic", local.IsItalic, imported.IsItalic, FormatBoolean, translateValues: true);
        AddChange(changes, "CanvasTextAlignment", local.TextAlignment, imported.TextAlignment,
            GetTextAlignmentTranslationKey, translateValues: true);
    }

    /// <summary>
    /// Adds one field change when the two values differ under EqualityComparer&lt;T&gt;.Default,
    /// which compares strings ordinally and treats null as equal only to null. The formatter is
    /// never called with null, so a null side becomes a null OldValue or NewValue. For example,
    /// Prefix null locally and "p." in the package gives old value null and new value "p.".
    /// </summary>
    private static void AddChange<T>(
        ICollection<SettingsImportFieldChange> changes,
        string labelKey,
        T oldValue,
        T newValue,
        Func<T, string> formatValue,
        bool translateValues = false,
        bool isPreformatted = false)
    {
        if (EqualityComparer<T>.Default.Equals(oldValue, newValue))
        {
            return;
        }

        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            OldValue = oldValue == null ? null : formatValue(oldValue),
            NewValue = newValue == null ? null : formatValue(newValue),
            TranslateValues = translateValues,
            IsPreformatted = isPreformatted
        });
    }

    /// <summary>
    /// Returns translation keys, which is why every boolean AddChange passes translateValues: true.
    /// </summary>
    private static string FormatBoolean(bool value) => value ? "Yes" : "No";

    /// <summary>
    /// At most three decimals with trailing zeros dropped: 12.34567 gives "12.346" and 10.0 gives
    /// "10".
    /// </summary>
    private static string FormatNumber(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: 25.5 gives "25.5 mm".
    /// </summary>
    private static string FormatMillimeters(double value) => $"{FormatNumber(value)} mm";

    /// <summary>
    /// At most two decimals: 0.75f gives "0.75 pt" and 2f gives "2 pt".
    /// </summary>
    private static string FormatPoints(float value) => $"{value.ToString("0.##", CultureInfo.InvariantCulture)} pt";

    /// <summary>
    /// Maps the known alignments to translation keys, and any other value falls back to its enum
    /// name.
    /// </summary>
    private static string GetTextAlignmentTranslationKey(TextAlignment alignment) => alignment switch
    {
        TextAlignment.Left => "AlignLeft",
        TextAlignment.Center => "Center",
        TextAlignment.Right => "AlignRight",
        TextAlignment.Justify => "Justify",
        _ => alignment.ToString()
    };

    /// <summary>
    /// Known page types map to translation keys, and any other value falls back to its enum name.
    /// </summary>
    private static string GetPageTypeTranslationKey(PageType pageType) => pageType switch
    {
        PageType.NewPage => "NewPage",
        PageType.ExistingPage => "ExistingPage",
        _ => pageType.ToString()
    };

    /// <summary>
    /// Resolves a type Id to a display name. The old side prefers local names and the new side
    /// prefers package names, so a type the package renames shows its local name as old and its
    /// package name as new. When neither source knows the Id, the Guid text is shown. A null Id,
    /// meaning no type, stays null.
    /// </summary>
    private static string? GetTemplateTypeName(
        Guid? id,
        IEnumerable<CanvasTemplateType> localTypes,
        IEnumerable<CanvasTemplateTypeDto> importedTypes,
        bool preferImported)
    {
        if (id == null)
        {
            return null;
        }

        return preferImported
            ? importedTypes.FirstOrDefault(type => type.Id == id.Value)?.Name
              ?? localTypes.FirstOrDefault(type => type.Id == id.Value)?.Name
              ?? id.Value.ToString()
            : localTypes.FirstOrDefault(type => type.Id == id.Value)?.Name
              ?? importedTypes.FirstOrDefault(type => type.Id == id.Value)?.Name
              ?? id.Value.ToString();
    }

    /// <summary>
    /// Builds a plan item without LiteralParameters. It is used for the template-type items.
    /// </summary>
    private void AddPlanItem(
        ICollection<SettingsImportPlanItem> items,
        SettingsImportAction action,
        string descriptionKey,
        params string[] descriptionParameters)
    {
        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = action,
            DescriptionKey = descriptionKey,
            DescriptionParameters = descriptionParameters
        });
    }

    /// <summary>
    /// Same as AddPlanItem but with LiteralParameters set. It is used where the parameter is a
    /// template display name.
    /// </summary>
    private void AddNamedPlanItem(
        ICollection<SettingsImportPlanItem> items,
        SettingsImportAction action,
        string descriptionKey,
        params string[] descriptionParameters)
    {
        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = action,
            DescriptionKey = descriptionKey,
            DescriptionParameters = descriptionParameters,
            LiteralParameters = true
        });
    }

    /// <summary>
    /// Object items carry two parameters: index 0 is the template display name and index 1 is the
    /// object type key. TranslatedParameters marks index 1 as the one to translate. A null field
    /// list becomes empty, so every item carries a list.
    /// </summary>
    private void AddCanvasObjectPlanItem(
        ICollection<SettingsImportPlanItem> items,
        SettingsImportAction action,
        string descriptionKey,
        string templateName,
        string objectTypeKey,
        IReadOnlyList<SettingsImportFieldChange>? fieldChanges = null)
    {
        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = action,
            DescriptionKey = descriptionKey,
            DescriptionParameters = [templateName, objectTypeKey],
            LiteralParameters = true,
            TranslatedParameters = [1],
            FieldChanges = fieldChanges ?? []
        });
    }

    /// <summary>
    /// The same reference, including both arrays being null, counts as equal, and exactly one null
    /// counts as unequal. Otherwise the bytes are compared with SequenceEqual, so an empty array
    /// and null are unequal.
    /// </summary>
    private static bool ByteArraysEqual(byte[]? left, byte[]? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        return left != null && right != null && left.AsSpan().SequenceEqual(right);
    }

    /// <summary>
    /// Summarizes an outline by point counts instead of coordinates. One ring of 5 points gives "5
    /// points", rings of 4 and 3 points give "7 points in 2 rings", and no rings gives "0 points in
    /// 0 rings".
    /// </summary>
    private static string FormatOutline(string outlineJson)
    {
        var rings = FreeformGeometry.Deserialize(outlineJson);
        var pointCount = rings.Sum(ring => ring.Count);
        return rings.Count == 1
            ? $"{pointCount} points"
            : $"{pointCount} points in {rings.Count} rings";
    }

    /// <summary>
    /// Shows only the number of points in the path.
    /// </summary>
    private static string FormatPath(string pathJson)
        => $"{FreeformLineGeometry.Deserialize(pathJson).Count} points";

    /// <summary>
    /// Sorts by file name and then by start page before joining with "; ", so equal sets of
    /// sections produce equal strings regardless of their stored order.
    /// </summary>
    private static string FormatNumberingSections(IEnumerable<PageNumberSectionModel> sections)
        => string.Join("; ", sections
            .OrderBy(section => section.FullFileName)
            .ThenBy(section => section.StartPage)
            .Select(section =>
            {
                // A null or empty FullFileName omits the file prefix. Otherwise only the file-name
                // part of the path, followed by a space, precedes the page range.
                var fileName = string.IsNullOrEmpty(section.FullFileName)
                    ? ""
                    : Path.GetFileName(section.FullFileName) + " ";
                // EndPage is optional: StartPage 3 with EndPage 7 gives "p3-7", and StartPage 3
                // alone gives "p3". The style name and " from " plus StartAt follow.
                return fileName + $"p{section.StartPage}{(section.EndPage is { } endPage ? $"-{endPage}" : "")}: {section.Style} from {section.StartAt}";
            }));

    /// <summary>
    /// Filters the package templates that both paths work on. The two default template Ids are
    /// removed outright. A template containing marked-range objects is copied with every field
    /// except its object list, which omits those objects. Templates without any are passed through
    /// as the same instance, so the package itself is never modified. Each call returns a fresh
    /// array, and PlanAsync calls it twice.
    /// </summary>
    private static IReadOnlyList<CanvasTemplateDto> Importable(IReadOnlyList<CanvasTemplateDto> templates)
        => templates
            .Where(template => template.Id != DefaultCanvasTemplateSettings.CutCanvasTemplateId &&
                               template.Id != DefaultCanvasTemplateSettings.ExcerptCanvasTemplateId)
            .Select(template => template.CanvasObjects.Any(canvasObject => canvasObject is MarkedRangeCanvasObjectModel)
                ? new CanvasTemplateDto
                {
                    Id = template.Id,
                    DisplayName = template.DisplayName,
                    DisplayIndex = template.DisplayIndex,
                    IsMandatory = template.IsMandatory,
                    IsInUse = template.IsInUse,
                    CanAddRemoveObjects = template.CanAddRemoveObjects,
                    IsEditable = template.IsEditable,
                    Type = template.Type,
                    TemplateTypeId = template.TemplateTypeId,
                    CanvasObjects = template.CanvasObjects
                        .Where(canvasObject => canvasObject is not MarkedRangeCanvasObjectModel)
                        .ToArray()
                }
                : template)
            .ToArray();

    /// <summary>
    /// Maps a package object to the translation key shown as its kind in plan items.
    /// </summary>
    private static string GetCanvasObjectTypeKey(CanvasObjectModel canvasObject) => canvasObject switch
    {
        TextCanvasObjectModel => "CanvasObjectText",
        PartInstrumentsCanvasObjectModel => "CanvasObjectPartInstruments",
        PartNumbersCanvasObjectModel => "CanvasObjectPartNumbers",
        PageNumbersCanvasObjectModel => "CanvasObjectPageNumbers",
        WorkDetailsCanvasObjectModel => "CanvasObjectWorkDetails",
        ImageCanvasObjectModel => "Image",
        RectangleCanvasObjectModel => "CanvasObjectRectangle",
        OvalCanvasObjectModel => "CanvasObjectOval",
        LineCanvasObjectModel => "Line",
        FreeformCanvasObjectModel => "CanvasObjectFreeform",
        FreeformLineCanvasObjectModel => "CanvasObjectFreeformLine",
        _ => "Unknown"
    };

    /// <summary>
    /// Same mapping for local entities, used for objects planned for deletion. Both maps list the
    /// same keys, so a kind reads the same whether it comes from the package or the database.
    /// </summary>
    private static string GetCanvasObjectTypeKey(CanvasObject canvasObject) => canvasObject switch
    {
        TextCanvasObject => "CanvasObjectText",
        PartInstrumentsCanvasObject => "CanvasObjectPartInstruments",
        PartNumbersCanvasObject => "CanvasObjectPartNumbers",
        PageNumbersCanvasObject => "CanvasObjectPageNumbers",
        WorkDetailsCanvasObject => "CanvasObjectWorkDetails",
        ImageCanvasObject => "Image",
        RectangleCanvasObject => "CanvasObjectRectangle",
        OvalCanvasObject => "CanvasObjectOval",
        LineCanvasObject => "Line",
        FreeformCanvasObject => "CanvasObjectFreeform",
        FreeformLineCanvasObject => "CanvasObjectFreeformLine",
        _ => "Unknown"
    };

    /// <summary>
    /// True only for the eleven entity and model pairs listed, and any other combination is a
    /// mismatch. PlanAsync turns a mismatch into an error, and ImportCanvasObject throws on one.
    /// </summary>
    private static bool CanvasObjectTypeMatches(CanvasObject local, CanvasObjectModel imported) => (local, imported)
        switch
        {
            (TextCanvasObject, TextCanvasObjectModel) => true,
            (PartInstrumentsCanvasObject, PartInstrumentsCanvasObjectModel) => true,
            (PartNumbersCanvasObject, PartNumbersCanvasObjectModel) => true,
            (PageNumbersCanvasObject, PageNumbersCanvasObjectModel) => true,
            (WorkDetailsCanvasObject, WorkDetailsCanvasObjectModel) => true,
            (ImageCanvasObject, ImageCanvasObjectModel) => true,
            (RectangleCanvasObject, RectangleCanvasObjectModel) => true,
            (OvalCanvasObject, OvalCanvasObjectModel) => true,
            (LineCanvasObject, LineCanvasObjectModel) => true,
            (FreeformCanvasObject, FreeformCanvasObjectModel) => true,
            (FreeformLineCanvasObject, FreeformLineCanvasObjectModel) => true,
            _ => false
        };

    /// <summary>
    /// Upserts one object into the tracked context and the shared list. A new object takes the
    /// package Id and the target template. An existing object must be the same kind and either
    /// unowned or already on this template, otherwise the method throws, mirroring the planning
    /// errors.
    /// </summary>
    private static void ImportCanvasObject(
        SettingsImportContext context,
        CanvasObjectModel imported,
        Guid templateId,
        ICollection<CanvasObject> localCanvasObjects)
    {
        var local = localCanvasObjects.FirstOrDefault(canvasObject => canvasObject.Id == imported.Id);
        if (local == null)
        {
            local = CreateCanvasObject(imported);
            // Id and template are set before Add, so the entity enters the context already keyed
            // and attached to its template.
            local.Id = imported.Id;
            local.TemplateId = templateId;
            context.DbContext.CanvasObjects.Add(local);
            localCanvasObjects.Add(local);
        }
        else if (!CanvasObjectTypeMatches(local, imported))
        {
            throw new InvalidDataException(
                $"Canvas object '{imported.Id}' has a different type in the imported package than in the local database.");
        }

        // For a freshly created object this check always passes, because its TemplateId was just
        // set to templateId.
        if (local.TemplateId is { } existingTemplateId && existingTemplateId != templateId)
        {
            throw new InvalidDataException(
                $"Canvas object '{imported.Id}' belongs to a different template in the local database.");
        }

        // This assignment also adopts an existing object whose TemplateId was null.
        local.TemplateId = templateId;
        local.RelativeXMm = imported.RelativeXMillimeters;
        local.RelativeYMm = imported.RelativeYMillimeters;
        local.PositionAnchor = imported.PositionAnchor;
        local.PagesToAddTo = imported.PagesToAddTo;
        local.FileScope = imported.FileScope;
        local.IsButtonDefault = imported.IsButtonDefault;
        // Shared fields are set above, and the kind-specific fields are set by the tuple switch.
        ApplySpecializedCanvasObjectProperties(local, imported);
    }

    /// <summary>
    /// Chooses the entity class from the model's runtime type. The list of kinds matches
    /// CanvasObjectTypeMatches, so a created object always passes that check.
    /// </summary>
    private static CanvasObject CreateCanvasObject(CanvasObjectModel imported) => imported switch
    {
        TextCanvasObjectModel => new TextCanvasObject(),
        PartInstrumentsCanvasObjectModel => new PartInstrumentsCanvasObject(),
        PartNumbersCanvasObjectModel => new PartNumbersCanvasObject(),
        PageNumbersCanvasObjectModel => new PageNumbersCanvasObject(),
        WorkDetailsCanvasObjectModel => new WorkDetailsCanvasObject(),
        ImageCanvasObjectModel => new ImageCanvasObject(),
        RectangleCanvasObjectModel => new RectangleCanvasObject(),
        OvalCanvasObjectModel => new OvalCanvasObject(),
        LineCanvasObjectModel => new LineCanvasObject(),
        FreeformCanvasObjectModel => new FreeformCanvasObject(),
        FreeformLineCanvasObjectModel => new FreeformLineCanvasObject(),
        _ => throw new InvalidDataException($"Canvas object type '{imported.GetType().FullName}' is not supported.")
    };

    /// <summary>
    /// Copies the kind-specific fields. ImportCanvasObject calls it only with a matching pair, so
    /// the default branch fires only if the kind lists here and in CanvasObjectTypeMatches diverge.
    /// </summary>
    private static void ApplySpecializedCanvasObjectProperties(CanvasObject local, CanvasObjectModel imported)
    {
        switch ((local, imported))
        {
            case (TextCanvasObject textObject, TextCanvasObjectModel textModel):
                ApplyTextFormattingProperties(textObject, textModel);
                textObject.Text = textModel.Text;
                break;
            case (PartInstrumentsCanvasObject partInstrumentsObject, PartInstrumentsCanvasObjectModel partInstrumentsModel):
                ApplyTextFormattingProperties(partInstrumentsObject, partInstrumentsModel);
                break;
            case (PartNumbersCanvasObject partNumbersObject, PartNumbersCanvasObjectModel partNumbersModel):
                ApplyTextFormattingProperties(partNumbersObject, partNumbersModel);
                partNumbersObject.TotalStyle = partNumbersModel.TotalStyle;
                partNumbersObject.IsDeskNumber = partNumbersModel.IsDeskNumber;
                partNumbersObject.FractionBarDisplayType = partNumbersModel.FractionBarDisplayType;
                break;
            case (PageNumbersCanvasObject pageNumbersObject, PageNumbersCanvasObjectModel pageNumbersModel):
                ApplyTextFormattingProperties(pageNumbersObject, pageNumbersModel);
                pageNumbersObject.Prefix = pageNumbersModel.Prefix;
                pageNumbersObject.Suffix = pageNumbersModel.Suffix;
                pageNumbersObject.SkipLastPage = pageNumbersModel.SkipLastPage;
                pageNumbersObject.MirrorOnEvenPages = pageNumbersModel.MirrorOnEvenPages;
                pageNumbersObject.UseFoldoutSubNumbering = pageNumbersModel.UseFoldoutSubNumbering;
                pageNumbersObject.FoldoutSubNumberStyle = pageNumbersModel.FoldoutSubNumberStyle;
                pageNumbersObject.FoldoutSubNumberSeparator = pageNumbersModel.FoldoutSubNumberSeparator;
                // Sections are stored as the JSON produced by the model's serializer, which is the
                // format DeserializeSections reads during the preview.
                pageNumbersObject.NumberingSectionsJson = PageNumbersCanvasObjectModel.SerializeSections(pageNumbersModel.Sections);
                break;
            case (WorkDetailsCanvasObject workDetailsObject, WorkDetailsCanvasObjectModel workDetailsModel):
                ApplyTextFormattingProperties(workDetailsObject, workDetailsModel);
                workDetailsObject.TextTemplate = workDetailsModel.TextTemplate;
                break;
            case (ImageCanvasObject imageObject, ImageCanvasObjectModel imageModel):
                // Rectangular kinds without text formatting set their width and height directly
                // rather than through ApplyTextFormattingProperties.
                imageObject.WidthMm = imageModel.WidthMillimeters;
                imageObject.HeightMm = imageModel.HeightMillimeters;
                imageObject.ImageFileName = imageModel.ImageFileName;
                imageObject.ImageContentType = imageModel.ImageContentType;
                // ToArray gives the entity its own array instead of sharing the package's array.
                imageObject.ImageData = imageModel.ImageData.ToArray();
                break;
            case (RectangleCanvasObject rectangleObject, RectangleCanvasObjectModel rectangleModel):
                rectangleObject.WidthMm = rectangleModel.WidthMillimeters;
                rectangleObject.HeightMm = rectangleModel.HeightMillimeters;
                rectangleObject.StrokeHexColor = rectangleModel.StrokeHexColor;
                rectangleObject.FillHexColor = rectangleModel.FillHexColor;
                rectangleObject.StrokeWidth = rectangleModel.StrokeWidth;
                break;
            case (OvalCanvasObject ovalObject, OvalCanvasObjectModel ovalModel):
                ovalObject.WidthMm = ovalModel.WidthMillimeters;
                ovalObject.HeightMm = ovalModel.HeightMillimeters;
                ovalObject.StrokeHexColor = ovalModel.StrokeHexColor;
                ovalObject.FillHexColor = ovalModel.FillHexColor;
                ovalObject.StrokeWidth = ovalModel.StrokeWidth;
                ovalObject.IsCircle = ovalModel.IsCircle;
                break;
            case (LineCanvasObject lineObject, LineCanvasObjectModel lineModel):
                lineObject.WidthMm = lineModel.WidthMillimeters;
                lineObject.HeightMm = lineModel.HeightMillimeters;
                lineObject.StrokeHexColor = lineModel.StrokeHexColor;
                lineObject.FillHexColor = lineModel.FillHexColor;
                lineObject.StrokeWidth = lineModel.StrokeWidth;
                lineObject.StartCorner = lineModel.StartCorner;
                lineObject.LineStyle = lineModel.LineStyle;
                lineObject.StartArrowHead = lineModel.StartArrowHead;
                lineObject.EndArrowHead = lineModel.EndArrowHead;
                break;
            case (FreeformCanvasObject freeformObject, FreeformCanvasObjectModel freeformModel):
                freeformObject.WidthMm = freeformModel.WidthMillimeters;
                freeformObject.HeightMm = freeformModel.HeightMillimeters;
                freeformObject.StrokeHexColor = freeformModel.StrokeHexColor;
                freeformObject.FillHexColor = freeformModel.FillHexColor;
                freeformObject.StrokeWidth = freeformModel.StrokeWidth;
                // The outline is written through FreeformGeometry.Serialize, the same form that
                // PlanAsync normalizes the stored JSON to before comparing.
                freeformObject.OutlineJson = FreeformGeometry.Serialize(freeformModel.Outline);
                break;
            case (FreeformLineCanvasObject freeformLineObject, FreeformLineCanvasObjectModel freeformLineModel):
                freeformLineObject.WidthMm = freeformLineModel.WidthMillimeters;
                freeformLineObject.HeightMm = freeformLineModel.HeightMillimeters;
                freeformLineObject.StrokeHexColor = freeformLineModel.StrokeHexColor;
                freeformLineObject.FillHexColor = freeformLineModel.FillHexColor;
                freeformLineObject.StrokeWidth = freeformLineModel.StrokeWidth;
                freeformLineObject.LineStyle = freeformLineModel.LineStyle;
                freeformLineObject.StartArrowHead = freeformLineModel.StartArrowHead;
                freeformLineObject.EndArrowHead = freeformLineModel.EndArrowHead;
                // The path is written through FreeformLineGeometry.Serialize, the form the preview
                // compares against.
                freeformLineObject.PathJson = FreeformLineGeometry.Serialize(freeformLineModel.Path);
                break;
            default:
                throw new InvalidDataException(
                    $"Canvas object '{local.Id}' could not be applied because its type does not match the imported object.");
        }
    }

    /// <summary>
    /// Shared by the text-based kinds: width, height and font settings. FontSize is copied from the
    /// package as given.
    /// </summary>
    private static void ApplyTextFormattingProperties(
        TextFormattingCanvasObject local,
        TextFormattingCanvasObjectModel imported)
    {
        local.WidthMm = imported.WidthMillimeters;
        local.HeightMm = imported.HeightMillimeters;
        local.Font = imported.Font;
        local.FontSize = imported.FontSize;
        local.FontHexColor = imported.HexColor;
        local.IsBold = imported.IsBold;
        local.IsItalic = imported.IsItalic;
        local.TextAlignment = imported.TextAlignment;
    }
}
