/*
 * Plans and applies the import of page template types, page templates and their canvas objects
 * from a settings package into the database. PlanAsync reads all three tables without tracking and
 * turns each difference into a plan item (create, update, unchanged, retain, delete) or an error,
 * without changing anything. ApplyAsync loads the same tables tracked and adds or overwrites
 * entities. For each template in the package, it also removes that template's local canvas objects
 * that the package omits. Both methods walk types first, then templates, then each template's
 * objects, and they share the same type-matching and template-ownership rules; ApplyAsync throws
 * where PlanAsync records an error. The entities are staged on the context only; nothing here
 * calls SaveChanges.
 */
using System.Globalization;

using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.SettingsExchange.Models;

using global::Microsoft.EntityFrameworkCore;

namespace rallezo.Services.SettingsExchange.Importing;

public sealed class PageTemplateImportHandler : ISettingsImportHandler
{
    public SettingsPackageContentType Domain => SettingsPackageContentType.PageTemplates;

    public int Order => 700;

    /// <summary>
    /// Builds a read-only preview of what ApplyAsync would do. Every local and imported record
    /// becomes one plan item, except records that break a rule: those become errors, and the loop
    /// skips to the next record.
    /// </summary>
    public async Task<SettingsImportDomainPlan> PlanAsync(SettingsImportPlanningContext context, CancellationToken cancellationToken = default)
    {
        var imported = context.Package.Contents.PageTemplates;

        // A package without a page template section yields an empty plan; Errors is left at its
        // default.
        if (imported is null)
        {
            return new SettingsImportDomainPlan
            {
                Domain = Domain,
                Items = []
            };
        }

        // Whole tables are loaded into memory without tracking because planning only reads. Every
        // later lookup is a linear FirstOrDefault scan over these arrays.
        var localTemplateTypes = await context.DbContext.CanvasTemplateTypes
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        var localTemplates = await context.DbContext.CanvasTemplates
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        var localCanvasObjects = await context.DbContext.CanvasObjects
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        var items = new List<SettingsImportPlanItem>();
        var errors = new List<SettingsImportIssue>();

        var importedTemplateTypeIds = imported.TemplateTypes.Select(type => type.Id).ToHashSet();
        var knownTemplateTypeIds = localTemplateTypes
            .Select(type => type.Id)
            .Concat(importedTemplateTypeIds)
            .ToHashSet();

        foreach (var importedType in imported.TemplateTypes)
        {
            // Types are matched by Id, not by name. The same Id with a different name is a rename
            // and becomes an Update item that carries the old name.
            var localType = localTemplateTypes.FirstOrDefault(type => type.Id == importedType.Id);

            if (localType is null)
            {
                AddPlanItem(
                    items,
                    SettingsImportAction.Create,
                    "SettingsImportPlanTemplateTypeWillBeAdded",
                    importedType.Name);
            }
            else if (!string.Equals(localType.Name, importedType.Name, StringComparison.Ordinal))
            {
                // Name is the only field compared for a template type, so the Update item holds
                // just that one field change.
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

        // Local types missing from the package are never deleted; each one is listed as Retain.
        foreach (var localType in localTemplateTypes.Where(type => !importedTemplateTypeIds.Contains(type.Id)))
        {
            AddPlanItem(
                items,
                SettingsImportAction.Retain,
                "SettingsImportPlanTemplateTypeRetained",
                localType.Name);
        }

        var importedTemplateIds = imported.Templates.Select(template => template.Id).ToHashSet();
        // This set spans every template in the package. An object Id that appears under two
        // templates, or twice under one, is flagged on its second occurrence.
        var importedCanvasObjectIds = new HashSet<Guid>();

        foreach (var importedTemplate in imported.Templates)
        {
            // A template whose TemplateTypeId is neither local nor imported gets an error and is
            // skipped whole. It gets no plan item, and its objects and removals are not planned
            // either. A null TemplateTypeId passes this check.
            if (importedTemplate.TemplateTypeId is { } typeId &&
                !knownTemplateTypeIds.Contains(typeId))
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

            if (localTemplate is null)
            {
                AddPlanItem(
                    items,
                    SettingsImportAction.Create,
                    "SettingsImportPlanTemplateWillBeAdded",
                    importedTemplate.DisplayName);
            }
            else
            {
                // The template is compared field by field. An empty change list turns the item
                // into Unchanged with the matching description key.
                var fieldChanges = GetTemplateFieldChanges(
                    localTemplate,
                    importedTemplate,
                    localTemplateTypes,
                    imported.TemplateTypes);

                items.Add(new SettingsImportPlanItem
                {
                    Domain = Domain,
                    Action = fieldChanges.Count > 0
                        ? SettingsImportAction.Update
                        : SettingsImportAction.Unchanged,
                    DescriptionKey = fieldChanges.Count > 0
                        ? "SettingsImportPlanTemplateWillChange"
                        : "SettingsImportPlanTemplateUnchanged",
                    DescriptionParameters = [localTemplate.DisplayName],
                    FieldChanges = fieldChanges
                });
            }

            // These ids are the canvas objects this template keeps; local objects of the template
            // outside this set are planned for removal further down.
            var importedObjectIdsForTemplate = importedTemplate.CanvasObjects
                .Select(canvasObject => canvasObject.Id)
                .ToHashSet();

            foreach (var importedObject in importedTemplate.CanvasObjects)
            {
                // HashSet.Add returns false for a repeat. The first occurrence has already been
                // planned normally; each repeat only adds an error.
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
                var objectTypeName = GetCanvasObjectTypeName(importedObject);

                if (localObject is null)
                {
                    AddPlanItem(
                        items,
                        SettingsImportAction.Create,
                        "SettingsImportPlanCanvasObjectWillBeAdded",
                        importedTemplate.DisplayName,
                        objectTypeName);
                    continue;
                }

                // A local object whose concrete type differs from the imported one is an error
                // rather than an update. ImportCanvasObject throws on the same condition.
                if (!CanvasObjectTypeMatches(localObject, importedObject))
                {
                    errors.Add(new SettingsImportIssue
                    {
                        Severity = SettingsImportIssueSeverity.Error,
                        MessageKey = "SettingsImportCanvasObjectTypeMismatch",
                        MessageParameters =
                        [
                            importedTemplate.DisplayName,
                            objectTypeName
                        ]
                    });
                    continue;
                }

                // An object already attached to another template is an error. A local object with
                // a null TemplateId passes, and GetCanvasObjectFieldChanges then reports its
                // template assignment as a change.
                if (localObject.TemplateId is { } existingTemplateId &&
                    existingTemplateId != importedTemplate.Id)
                {
                    errors.Add(new SettingsImportIssue
                    {
                        Severity = SettingsImportIssueSeverity.Error,
                        MessageKey = "SettingsImportCanvasObjectBelongsToDifferentTemplate",
                        MessageParameters =
                        [
                            importedTemplate.DisplayName,
                            objectTypeName
                        ]
                    });
                    continue;
                }

                // Only reached for objects whose types match, so the type switch inside
                // GetCanvasObjectFieldChanges always finds a case here.
                var objectFieldChanges = GetCanvasObjectFieldChanges(
                    localObject,
                    importedObject,
                    importedTemplate.Id,
                    importedTemplate.DisplayName);

                items.Add(new SettingsImportPlanItem
                {
                    Domain = Domain,
                    Action = objectFieldChanges.Count > 0
                        ? SettingsImportAction.Update
                        : SettingsImportAction.Unchanged,
                    DescriptionKey = objectFieldChanges.Count > 0
                        ? "SettingsImportPlanCanvasObjectWillChange"
                        : "SettingsImportPlanCanvasObjectUnchanged",
                    DescriptionParameters =
                    [
                        importedTemplate.DisplayName,
                        objectTypeName
                    ],
                    FieldChanges = objectFieldChanges
                });
            }

            // Local objects of this imported template that the package leaves out become Delete
            // items, matching the RemoveRange in ApplyAsync.
            foreach (var localObject in localCanvasObjects.Where(canvasObject =>
                         canvasObject.TemplateId == importedTemplate.Id &&
                         !importedObjectIdsForTemplate.Contains(canvasObject.Id)))
            {
                AddPlanItem(
                    items,
                    SettingsImportAction.Delete,
                    "SettingsImportPlanCanvasObjectWillBeRemoved",
                    importedTemplate.DisplayName,
                    GetCanvasObjectTypeName(localObject));
            }
        }

        // Local templates absent from the package are kept, and their canvas objects are not
        // examined at all.
        foreach (var localTemplate in localTemplates.Where(template => !importedTemplateIds.Contains(template.Id)))
        {
            AddPlanItem(
                items,
                SettingsImportAction.Retain,
                "SettingsImportPlanTemplateRetained",
                localTemplate.DisplayName);
        }

        return new SettingsImportDomainPlan
        {
            Domain = Domain,
            Items = items,
            Errors = errors
        };
    }

    /// <summary>
    /// Applies the package to tracked entities. It follows the same order as PlanAsync, but a
    /// broken rule throws InvalidDataException instead of being collected. If it throws, changes
    /// already staged for earlier records stay on the unsaved context.
    /// </summary>
    public async Task ApplyAsync(SettingsImportContext context, CancellationToken cancellationToken = default)
    {
        var imported = context.Package.Contents.PageTemplates;

        // No page template section means nothing to apply; existing data is left untouched.
        if (imported is null)
        {
            return;
        }

        var localTemplateTypes = await context.DbContext.CanvasTemplateTypes
            .ToListAsync(cancellationToken);

        foreach (var importedType in imported.TemplateTypes)
        {
            var localType = localTemplateTypes.FirstOrDefault(type => type.Id == importedType.Id);

            if (localType is null)
            {
                localType = new CanvasTemplateType
                {
                    Id = importedType.Id,
                    Name = importedType.Name
                };

                context.DbContext.CanvasTemplateTypes.Add(localType);
                localTemplateTypes.Add(localType);
            }
            else
            {
                // For an existing type, only its Name is overwritten.
                localType.Name = importedType.Name;
            }
        }

        // Templates and objects are loaded after the type loop. Their lists also receive new
        // entities, so later lookups in this run see them.
        var localTemplates = await context.DbContext.CanvasTemplates
            .ToListAsync(cancellationToken);

        var localCanvasObjects = await context.DbContext.CanvasObjects
            .ToListAsync(cancellationToken);

        // Shared by every template in the loop, so an object Id repeated under two templates
        // throws when the second one is reached.
        var importedObjectIds = new HashSet<Guid>();

        foreach (var importedTemplate in imported.Templates)
        {
            // Checks against localTemplateTypes, which now also holds the types imported above, so
            // only a type found in neither source throws.
            if (importedTemplate.TemplateTypeId is { } typeId &&
                !localTemplateTypes.Any(type => type.Id == typeId))
            {
                throw new InvalidDataException(
                    $"Template '{importedTemplate.DisplayName}' references template type '{typeId}', which could not be resolved.");
            }

            var localTemplate = localTemplates.FirstOrDefault(template => template.Id == importedTemplate.Id);

            // A new template gets only its Id here. The assignments below fill every field for new
            // and existing templates alike.
            if (localTemplate is null)
            {
                localTemplate = new CanvasTemplate
                {
                    Id = importedTemplate.Id
                };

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
            // TemplateTypeId may be null, which clears the template's type link.
            localTemplate.TemplateTypeId = importedTemplate.TemplateTypeId;

            var importedObjectIdsForTemplate = importedTemplate.CanvasObjects
                .Select(canvasObject => canvasObject.Id)
                .ToHashSet();

            // Duplicates are checked for the whole template before any of its objects are removed
            // or imported. A repeat therefore throws before this template's object changes begin.
            foreach (var importedObject in importedTemplate.CanvasObjects)
            {
                if (!importedObjectIds.Add(importedObject.Id))
                {
                    throw new InvalidDataException(
                        $"Canvas object '{importedObject.Id}' appears more than once in the imported settings package.");
                }
            }

            // Remove local canvas objects that belong to this template but are not part of
            // the imported definition.
            var localObjectsToRemove = localCanvasObjects
                .Where(canvasObject =>
                    canvasObject.TemplateId == localTemplate.Id &&
                    !importedObjectIdsForTemplate.Contains(canvasObject.Id))
                .ToArray();

            // Removal comes before ImportCanvasObject. The removed entities are also taken out of
            // the local list so the lookup in ImportCanvasObject cannot find them again.
            context.DbContext.CanvasObjects.RemoveRange(localObjectsToRemove);

            foreach (var removedObject in localObjectsToRemove)
            {
                localCanvasObjects.Remove(removedObject);
            }

            // Each imported object is created or overwritten and attached to this template. An
            // object that exists locally under another template makes ImportCanvasObject throw.
            foreach (var importedObject in importedTemplate.CanvasObjects)
            {
                ImportCanvasObject(context, importedObject, importedTemplate.Id, localCanvasObjects);
            }
        }
    }

    /// <summary>
    /// Compares the template fields that ApplyAsync copies and returns one change per differing
    /// field. For example, DisplayIndex 3 against 5 yields the preformatted pair "3" and "5".
    /// Boolean and page type values are returned as translation keys.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetTemplateFieldChanges(
        CanvasTemplate local,
        CanvasTemplateDto imported,
        IEnumerable<CanvasTemplateType> localTypes,
        IEnumerable<CanvasTemplateTypeDto> importedTypes)
    {
        var changes = new List<SettingsImportFieldChange>();

        AddChange(changes, "TemplateDisplayName",
            local.DisplayName, imported.DisplayName, value => value);

        AddChange(changes, "DisplayOrder",
            local.DisplayIndex, imported.DisplayIndex,
            value => value.ToString(CultureInfo.InvariantCulture),
            isPreformatted: true);

        AddChange(changes, "Mandatory",
            local.IsMandatory, imported.IsMandatory,
            FormatBoolean, translateValues: true);

        AddChange(changes, "Show",
            local.IsInUse, imported.IsInUse,
            FormatBoolean, translateValues: true);

        AddChange(changes, "CanAddRemoveObjects",
            local.CanAddRemoveObjects, imported.CanAddRemoveObjects,
            FormatBoolean, translateValues: true);

        AddChange(changes, "Editable",
            local.IsEditable, imported.IsEditable,
            FormatBoolean, translateValues: true);

        AddChange(changes, "TemplatePageType",
            local.Type, imported.Type,
            GetPageTypeTranslationKey, translateValues: true);

        // The template type is compared by Id but shown by name. The old value prefers the local
        // type's name and the new value prefers the imported one. If a renamed type moves from "A"
        // locally to "B" in the package, the two sides therefore show "A" and "B". An unknown Id
        // falls back to its Guid text.
        if (local.TemplateTypeId != imported.TemplateTypeId)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "TemplateType",
                OldValue = GetTemplateTypeName(local.TemplateTypeId, localTypes, importedTypes, false),
                NewValue = GetTemplateTypeName(imported.TemplateTypeId, localTypes, importedTypes, true)
            });
        }

        return changes;
    }

    /// <summary>
    /// Compares the shared position, placement and scope fields, then the fields of the concrete
    /// object type. The default case throws, but the only caller has already checked
    /// CanvasObjectTypeMatches.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetCanvasObjectFieldChanges(
        CanvasObject local,
        CanvasObjectModel imported,
        Guid targetTemplateId,
        string targetTemplateName)
    {
        var changes = new List<SettingsImportFieldChange>();

        // A differing TemplateId can only be null here, because PlanAsync errors on any other
        // template. The old value is the raw Id text or null, and the new value is the target
        // template's display name.
        if (local.TemplateId != targetTemplateId)
        {
            changes.Add(new SettingsImportFieldChange
            {
                LabelKey = "CanvasObjectTemplate",
                OldValue = local.TemplateId?.ToString(),
                NewValue = targetTemplateName
            });
        }

        AddChange(changes, "RelativeXPosition",
            local.RelativeXMm, imported.RelativeXMillimeters, FormatMillimeters, isPreformatted: true);

        AddChange(changes, "RelativeYPosition",
            local.RelativeYMm, imported.RelativeYMillimeters, FormatMillimeters, isPreformatted: true);

        // Enum values are turned into their names and marked for translation, so each name is also
        // used as a translation key.
        AddChange(changes, "PageLocation",
            local.PositionAnchor, imported.PositionAnchor,
            value => value.ToString(), translateValues: true);

        AddChange(changes, "CanvasDisplayOn",
            local.PagesToAddTo, imported.PagesToAddTo,
            value => value.ToString(), translateValues: true);

        AddChange(changes, "Scope",
            local.FileScope, imported.FileScope,
            value => value.ToString(), translateValues: true);

        AddChange(changes, "IsButtonDefault",
            local.IsButtonDefault, imported.IsButtonDefault,
            FormatBoolean, translateValues: true);

        // Switches on the tuple so both runtime types must match. Each case then compares only
        // what that object type carries, through the same helpers the apply step uses.
        switch ((local, imported))
        {
            case (TextCanvasObject localText, TextCanvasObjectModel importedText):
                AddTextFormattingChanges(changes, localText, importedText);
                AddChange(changes, "CanvasObjectText",
                    localText.Text, importedText.Text, value => value);
                break;

            case (PartInstrumentsCanvasObject localInstruments, PartInstrumentsCanvasObjectModel importedInstruments):
                AddTextFormattingChanges(changes, localInstruments, importedInstruments);
                break;

            case (PartNumbersCanvasObject localNumbers, PartNumbersCanvasObjectModel importedNumbers):
                AddTextFormattingChanges(changes, localNumbers, importedNumbers);
                AddChange(changes, "TotalStyle",
                    localNumbers.TotalStyle, importedNumbers.TotalStyle,
                    value => value.ToString(), translateValues: true);
                AddChange(changes, "UseDeskNumbers",
                    localNumbers.IsDeskNumber, importedNumbers.IsDeskNumber,
                    FormatBoolean, translateValues: true);
                AddChange(changes, "FractionBarVisibility",
                    localNumbers.FractionBarDisplayType, importedNumbers.FractionBarDisplayType,
                    value => value.ToString(), translateValues: true);
                break;

            case (WorkDetailsCanvasObject localDetails, WorkDetailsCanvasObjectModel importedDetails):
                AddTextFormattingChanges(changes, localDetails, importedDetails);
                AddChange(changes, "WorkDetailsTextTemplate",
                    localDetails.TextTemplate, importedDetails.TextTemplate, value => value);
                break;

            case (ImageCanvasObject localImage, ImageCanvasObjectModel importedImage):
                AddRectangularChanges(changes, localImage, importedImage);
                AddChange(changes, "ImageFileName",
                    localImage.ImageFileName, importedImage.ImageFileName, value => value);
                AddChange(changes, "ImageContentType",
                    localImage.ImageContentType, importedImage.ImageContentType, value => value);
                // Image bytes are compared by content, and the change shows placeholder keys,
                // never the data itself. If the local image has no data or an empty array, the old
                // value is null.
                if (!ByteArraysEqual(localImage.ImageData, importedImage.ImageData))
                {
                    changes.Add(new SettingsImportFieldChange
                    {
                        LabelKey = "Image",
                        OldValue = localImage.ImageData is { Length: > 0 } ? "ExistingImageContent" : null,
                        NewValue = "ImportedImageContent",
                        TranslateValues = true
                    });
                }
                break;

            case (RectangleCanvasObject localRect, RectangleCanvasObjectModel importedRect):
                AddRectangularChanges(changes, localRect, importedRect);
                AddChange(changes, "FillColor",
                    localRect.FillHexColor, importedRect.FillHexColor, value => value);
                AddChange(changes, "OutlineColor",
                    localRect.StrokeHexColor, importedRect.StrokeHexColor, value => value);
                AddChange(changes, "OutlineWidth",
                    localRect.StrokeWidth, importedRect.StrokeWidth,
                    FormatPoints, isPreformatted: true);
                break;

            default:
                throw new InvalidDataException(
                    $"Canvas object '{imported.Id}' has an unsupported or mismatched type.");
        }

        return changes;
    }

    private static void AddRectangularChanges(
        ICollection<SettingsImportFieldChange> changes,
        RectangularCanvasObject local,
        RectangularCanvasObjectModel imported)
    {
        AddChange(changes, "Width",
            local.WidthMm, imported.WidthMillimeters,
            FormatMillimeters, isPreformatted: true);

        AddChange(changes, "Height",
            local.HeightMm, imported.HeightMillimeters,
            FormatMillimeters, isPreformatted: true);
    }

    private static void AddTextFormattingChanges(
        ICollection<SettingsImportFieldChange> changes,
        TextFormattingCanvasObject local,
        TextFormattingCanvasObjectModel imported)
    {
        AddRectangularChanges(changes, local, imported);

        AddChange(changes, "Font",
            local.Font, imported.Font, value => value);

        AddChange(changes, "FontSize",
            local.FontSize, imported.FontSize, FormatNumber, isPreformatted: true);

        AddChange(changes, "FontColor",
            local.FontHexColor, imported.HexColor, value => value);

        AddChange(changes, "Bold",
            local.IsBold, imported.IsBold,
            FormatBoolean, translateValues: true);

        AddChange(changes, "Italic",
            local.IsItalic, imported.IsItalic,
            FormatBoolean, translateValues: true);

        AddChange(changes, "CanvasTextAlignment",
            local.TextAlignment, imported.TextAlignment,
            GetTextAlignmentTranslationKey, translateValues: true);
    }

    /// <summary>
    /// Adds a change only when the values differ under the default equality comparer. Doubles are
    /// compared exactly, so 10.0 against 10.0000001 counts as a change even though
    /// FormatMillimeters shows both as "10 mm". A null side stays null instead of being formatted.
    /// </summary>
    private static void AddChange<T>(
        ICollection<SettingsImportFieldChange> changes,
        string labelKey,
        T? oldValue,
        T? newValue,
        Func<T, string> formatValue,
        bool translateValues = false,
        bool isPreformatted = false)
    {
        if (EqualityComparer<T?>.Default.Equals(oldValue, newValue))
        {
            return;
        }

        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            OldValue = oldValue is null ? null : formatValue(oldValue),
            NewValue = newValue is null ? null : formatValue(newValue),
            TranslateValues = translateValues,
            IsPreformatted = isPreformatted
        });
    }

    /// <summary>
    /// Returns the keys "Yes" and "No"; callers mark them for translation.
    /// </summary>
    private static string FormatBoolean(bool value) => value ? "Yes" : "No";

    /// <summary>
    /// Keeps at most three decimals and drops trailing zeros: 12.5 gives "12.5", 3.14159 gives
    /// "3.142" and 4 gives "4". The invariant culture keeps "." as the separator whatever the
    /// user's locale is.
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static string FormatMillimeters(double value)
    {
        return $"{FormatNumber(value)} mm";
    }

    /// <summary>
    /// Keeps at most two decimals with the invariant culture, so 0.75f gives "0.75 pt" and 2f gives
    /// "2 pt".
    /// </summary>
    private static string FormatPoints(float value)
    {
        return $"{value.ToString("0.##", CultureInfo.InvariantCulture)} pt";
    }

    /// <summary>
    /// Maps alignments to translation keys. Any other value falls back to its enum name.
    /// </summary>
    private static string GetTextAlignmentTranslationKey(TextAlignment alignment)
    {
        return alignment switch
        {
            TextAlignment.Left => "AlignLeft",
            TextAlignment.Center => "Center",
            TextAlignment.Right => "AlignRight",
            TextAlignment.Justify => "Justify",
            _ => alignment.ToString()
        };
    }

    /// <summary>
    /// Maps page types to translation keys. Any other value falls back to its enum name.
    /// </summary>
    private static string GetPageTypeTranslationKey(PageType pageType)
    {
        return pageType switch
        {
            PageType.New => "NewPage",
            PageType.Existing => "ExistingPage",
            _ => pageType.ToString()
        };
    }

    /// <summary>
    /// Resolves a type Id to a display name. preferImported chooses which list is searched first,
    /// the other list is the fallback, and the Guid text is the last resort. A null Id gives null.
    /// </summary>
    private static string? GetTemplateTypeName(
        Guid? id,
        IEnumerable<CanvasTemplateType> localTypes,
        IEnumerable<CanvasTemplateTypeDto> importedTypes,
        bool preferImported)
    {
        if (id is null)
        {
            return null;
        }

        if (preferImported)
        {
            return importedTypes.FirstOrDefault(type => type.Id == id.Value)?.Name
                   ?? localTypes.FirstOrDefault(type => type.Id == id.Value)?.Name
                   ?? id.Value.ToString();
        }

        return localTypes.FirstOrDefault(type => type.Id == id.Value)?.Name
               ?? importedTypes.FirstOrDefault(type => type.Id == id.Value)?.Name
               ?? id.Value.ToString();
    }

    /// <summary>
    /// An instance method only because it reads Domain. It adds an item with no field changes, used
    /// for creates, deletes, retains and type-level results.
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
    /// ReferenceEquals covers both arrays being null or the same instance. One null side is
    /// unequal, and SequenceEqual then compares length and every byte.
    /// </summary>
    private static bool ByteArraysEqual(byte[]? left, byte[]? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        return left.AsSpan().SequenceEqual(right);
    }

    /// <summary>
    /// Gives a readable object kind for plan descriptions and errors; a model type not listed
    /// yields "Unknown".
    /// </summary>
    private static string GetCanvasObjectTypeName(CanvasObjectModel canvasObject)
    {
        return canvasObject switch
        {
            TextCanvasObjectModel => "Text",
            PartInstrumentsCanvasObjectModel => "Part instruments",
            PartNumbersCanvasObjectModel => "Part numbers",
            WorkDetailsCanvasObjectModel => "Work details",
            ImageCanvasObjectModel => "Image",
            RectangleCanvasObjectModel => "Rectangle",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// The entity counterpart of the overload above, used for local objects that are about to be
    /// removed.
    /// </summary>
    private static string GetCanvasObjectTypeName(CanvasObject canvasObject)
    {
        return canvasObject switch
        {
            TextCanvasObject => "Text",
            PartInstrumentsCanvasObject => "Part instruments",
            PartNumbersCanvasObject => "Part numbers",
            WorkDetailsCanvasObject => "Work details",
            ImageCanvasObject => "Image",
            RectangleCanvasObject => "Rectangle",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Pairs each entity type with exactly one model type. Any other combination, including an
    /// unlisted type on either side, is a mismatch.
    /// </summary>
    private static bool CanvasObjectTypeMatches(CanvasObject local, CanvasObjectModel imported)
    {
        return (local, imported) switch
        {
            (TextCanvasObject, TextCanvasObjectModel) => true,
            (PartInstrumentsCanvasObject, PartInstrumentsCanvasObjectModel) => true,
            (PartNumbersCanvasObject, PartNumbersCanvasObjectModel) => true,
            (WorkDetailsCanvasObject, WorkDetailsCanvasObjectModel) => true,
            (ImageCanvasObject, ImageCanvasObjectModel) => true,
            (RectangleCanvasObject, RectangleCanvasObjectModel) => true,
            _ => false
        };
    }

    /// <summary>
    /// Looks the object up in the shared local list, which also holds objects added earlier in this
    /// run. A new object gets the imported Id and is staged on the context; an existing one must
    /// have a matching type.
    /// </summary>
    private static void ImportCanvasObject(
        SettingsImportContext context,
        CanvasObjectModel imported,
        Guid templateId,
        ICollection<CanvasObject> localCanvasObjects)
    {
        var local = localCanvasObjects.FirstOrDefault(canvasObject => canvasObject.Id == imported.Id);

        if (local is null)
        {
            local = CreateCanvasObject(imported);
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

        // For a new object TemplateId was just set to templateId, so this only fires for an
        // existing object owned by another template. An object with a null TemplateId is adopted
        // by this template.
        if (local.TemplateId is { } existingTemplateId && existingTemplateId != templateId)
        {
            throw new InvalidDataException(
                $"Canvas object '{imported.Id}' belongs to a different template in the local database.");
        }

        local.TemplateId = templateId;
        local.RelativeXMm = imported.RelativeXMillimeters;
        local.RelativeYMm = imported.RelativeYMillimeters;
        local.PositionAnchor = imported.PositionAnchor;
        local.PagesToAddTo = imported.PagesToAddTo;
        local.FileScope = imported.FileScope;
        local.IsButtonDefault = imported.IsButtonDefault;

        // Type-specific properties are applied last; its own default case throws if the pair does
        // not match.
        ApplySpecializedCanvasObjectProperties(local, imported);
    }

    /// <summary>
    /// Creates the empty entity for the model's type; an unsupported type throws before anything is
    /// added to the context.
    /// </summary>
    private static CanvasObject CreateCanvasObject(CanvasObjectModel imported)
    {
        return imported switch
        {
            TextCanvasObjectModel => new TextCanvasObject(),
            PartInstrumentsCanvasObjectModel => new PartInstrumentsCanvasObject(),
            PartNumbersCanvasObjectModel => new PartNumbersCanvasObject(),
            WorkDetailsCanvasObjectModel => new WorkDetailsCanvasObject(),
            ImageCanvasObjectModel => new ImageCanvasObject(),
            RectangleCanvasObjectModel => new RectangleCanvasObject(),
            _ => throw new InvalidDataException(
                $"Canvas object type '{imported.GetType().FullName}' is not supported.")
        };
    }

    /// <summary>
    /// Copies the same type-specific fields that GetCanvasObjectFieldChanges compares. The image
    /// and rectangle cases set width and height directly instead of through the text formatting
    /// helper.
    /// </summary>
    private static void ApplySpecializedCanvasObjectProperties(CanvasObject local, CanvasObjectModel imported)
    {
        switch ((local, imported))
        {
            case (TextCanvasObject localText, TextCanvasObjectModel importedText):
                ApplyTextFormattingProperties(localText, importedText);
                localText.Text = importedText.Text;
                break;

            case (PartInstrumentsCanvasObject localInstruments, PartInstrumentsCanvasObjectModel importedInstruments):
                ApplyTextFormattingProperties(localInstruments, importedInstruments);
                break;

            case (PartNumbersCanvasObject localNumbers, PartNumbersCanvasObjectModel importedNumbers):
                ApplyTextFormattingProperties(localNumbers, importedNumbers);
                localNumbers.TotalStyle = importedNumbers.TotalStyle;
                localNumbers.IsDeskNumber = importedNumbers.IsDeskNumber;
                localNumbers.FractionBarDisplayType = importedNumbers.FractionBarDisplayType;
                break;

            case (WorkDetailsCanvasObject localDetails, WorkDetailsCanvasObjectModel importedDetails):
                ApplyTextFormattingProperties(localDetails, importedDetails);
                localDetails.TextTemplate = importedDetails.TextTemplate;
                break;

            case (ImageCanvasObject localImage, ImageCanvasObjectModel importedImage):
                localImage.WidthMm = importedImage.WidthMillimeters;
                localImage.HeightMm = importedImage.HeightMillimeters;
                localImage.ImageFileName = importedImage.ImageFileName;
                localImage.ImageContentType = importedImage.ImageContentType;
                // ToArray gives the entity its own array rather than sharing the package's buffer.
                localImage.ImageData = importedImage.ImageData.ToArray();
                break;

            case (RectangleCanvasObject localRectangle, RectangleCanvasObjectModel importedRectangle):
                localRectangle.WidthMm = importedRectangle.WidthMillimeters;
                localRectangle.HeightMm = importedRectangle.HeightMillimeters;
                localRectangle.StrokeHexColor = importedRectangle.StrokeHexColor;
                localRectangle.FillHexColor = importedRectangle.FillHexColor;
                localRectangle.StrokeWidth = importedRectangle.StrokeWidth;
                break;

            default:
                throw new InvalidDataException(
                    $"Canvas object '{local.Id}' could not be applied because its type does not match the imported object.");
        }
    }

    /// <summary>
    /// Copies the size and text styling shared by the text-based objects; the imported HexColor
    /// becomes the entity's FontHexColor.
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
