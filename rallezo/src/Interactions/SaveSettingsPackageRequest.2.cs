/*
 * Immutable record carrying the title, suggested file name and file type display name used when
 * saving a settings package.
 */
namespace rallezo.Interactions;

public sealed record SaveSettingsPackageRequest(
	string Title,
	string SuggestedFileName,
	string FileTypeDisplayName);
