/*
 * Defines page template settings for a settings package as a list of template types and a list of
 * canvas templates. Each template carries its canvas objects in the editor's own model type. The
 * validator counts only Templates.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Editor.Models;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class PageTemplateSettingsDto
{
    public required IReadOnlyList<CanvasTemplateTypeDto> TemplateTypes { get; init; }

    public required IReadOnlyList<CanvasTemplateDto> Templates { get; init; }
}

public sealed class CanvasTemplateTypeDto
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }
}

public sealed class CanvasTemplateDto
{
    public required Guid Id { get; init; }

    public required string DisplayName { get; init; }

    public required int DisplayIndex { get; init; }

    public required bool IsMandatory { get; init; }

    public required bool IsInUse { get; init; }

    public required bool CanAddRemoveObjects { get; init; }

    public required bool IsEditable { get; init; }

    public required PageType Type { get; init; }

    /// <summary>
    /// Nullable, so a template may carry no template type id at all.
    /// </summary>
    public Guid? TemplateTypeId { get; init; }

    public required IReadOnlyList<CanvasObjectModel> CanvasObjects { get; init; }
}
