/*
 * Carries the page templates of a bundle: named template types, and canvas templates with their
 * flags, page type and canvas objects. Both lists are required, but the validator counts only
 * Templates.
 */
using rallezo.Domain.Entities;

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
    /// TemplateTypeId is optional, so a template may carry no type reference.
    /// </summary>
    public Guid? TemplateTypeId { get; init; }
    public required IReadOnlyList<rallezo.Services.Editor.Models.CanvasObjectModel> CanvasObjects { get; init; }
}
