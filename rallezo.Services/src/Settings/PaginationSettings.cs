/*
 * Keys for pagination defaults: display mode, image page size, and whether two-page parts show as
 * two-up.
 */
namespace rallezo.Services.Settings;

public static class PaginationSettings
{
    public const string DefaultDisplayMode            = "PaginationSettings.DefaultDisplayMode";
    public const string DefaultImagePageSize          = "PaginationSettings.DefaultImagePageSize";
    public const string DisplayTwoPagePartsAsTwoUp    = "PaginationSettings.DisplayTwoPagePartsAsTwoUp";
}
