/*
 * Carries the default pagination display mode, default image page size and two boolean rendering
 * options for a settings package.
 */
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class PaginationSettingsDto
{
    public required PaginationDisplayMode DefaultDisplayMode { get; init; }

    public required ImagePageSize DefaultImagePageSize { get; init; }

    public required bool DisplayTwoPagePartsAsTwoUp { get; init; }

    public required bool RenderPdfAnnotations { get; init; }
}
