/*
 * Carries the bundle's pagination defaults: display mode, image page size, two-up display of
 * two-page parts and PDF annotation rendering.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class PaginationSettingsDto
{
    public required PaginationDisplayMode DefaultDisplayMode { get; init; }
    public required ImagePageSize DefaultImagePageSize { get; init; }
    public required bool DisplayTwoPagePartsAsTwoUp { get; init; }
    public required bool RenderPdfAnnotations { get; init; }
}
