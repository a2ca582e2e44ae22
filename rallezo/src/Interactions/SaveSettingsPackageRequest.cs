/*
 * A record with the title, suggested file name and file-type label for a settings-package save
 * prompt.
 */
namespace rallezo.Interactions;

public sealed record SaveSettingsPackageRequest(
    string Title,
    string SuggestedFileName,
    string FileTypeDisplayName
);
