/*
 * Gives the symphony orchestra its file naming profile from the file naming settings of earlier
 * versions, inside the data migration's transaction. The file name components in use, in display
 * order, become a template through LegacyFileNameTemplate.Convert, with the arranger and
 * orchestrator label settings inlined; the FileSettings number styles, texts and sub-number
 * options become the profile's values. A setting that is missing keeps the profile's default. The
 * later built-in ensembles copy this profile.
 */
namespace rallezo.Services.FileNaming.Templates;

using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Settings;

/// <summary>
/// Turns the stored file naming settings into the symphony orchestra's file naming profile.
/// </summary>
public sealed class FileNameTemplateSeed : DataMigration
{
  public const string MigrationId = "file-name-template-from-components-v1";

  public FileNameTemplateSeed(IDbContextFactory<ApplicationDbContext> contextFactory)
      : base(contextFactory)
  {
  }

  public override string Id => MigrationId;

  protected override async Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken)
  {
    // A profile the ensemble already has is kept as it is.
    if (await context.FileNamingProfiles.AnyAsync((p) => p.EnsembleId == BuiltInEnsembles.SymphonyOrchestraId, cancellationToken))
      return;

    Dictionary<string, string> settings = await context.Settings.AsNoTracking()
        .Where((s) => s.Name.StartsWith("FileSettings."))
        .ToDictionaryAsync((s) => s.Name, (s) => s.Data, cancellationToken);

    var profile = new FileNamingProfile { Id = Guid.NewGuid(), EnsembleId = BuiltInEnsembles.SymphonyOrchestraId };

    (string text, bool literal)[] components = await context.FileNameComponents.AsNoTracking()
        .Where((c) => c.InUse)
        .OrderBy((c) => c.DisplayIndex)
        .Select((c) => new ValueTuple<string, bool>(c.Token, c.IsPunctuation))
        .ToArrayAsync(cancellationToken);
    // With no components in use there is no legacy name to convert, so the default template stays.
    if (components.Length > 0)
    {
      FileNameComponentModel? arr = Component(settings, "FileSettings.ArrText");
      FileNameComponentModel? orch = Component(settings, "FileSettings.OrchText");
      LegacyFileNameTemplate.Conversion template = LegacyFileNameTemplate.Convert(
          components, arr?.Token, arr?.DisplayText ?? WorkDetailsLabelsMigration.DefaultArrText,
          orch?.Token, orch?.DisplayText ?? WorkDetailsLabelsMigration.DefaultOrchText);
      profile.FileNameTemplate = template.Template;
      profile.FileNameTemplateNeedsReview = template.NeedsReview;
    }

    profile.SectionNumberStyle = Enum(settings, "FileSettings.SectionNumberStyle", profile.SectionNumberStyle);
    profile.PlayerWithinOrchestraNumberStyle = Enum(settings, "FileSettings.PlayerWithinOrchestraNumberStyle", profile.PlayerWithinOrchestraNumberStyle);
    profile.PlayerWithinSectionNumberStyle = Enum(settings, "FileSettings.PlayerWithinSectionNumberStyle", profile.PlayerWithinSectionNumberStyle);
    profile.PlayerWithinOrchestraNumberStartNumber = settings.TryGetValue("FileSettings.PlayerWithinOrchestraNumberStartNumber", out string? start) && int.TryParse(start, out int number)
        ? number
        : profile.PlayerWithinOrchestraNumberStartNumber;
    profile.DoublingText = settings.GetValueOrDefault("FileSettings.DoublingText") ?? profile.DoublingText;
    profile.InstrumentAndNumberSeparator = settings.GetValueOrDefault("FileSettings.InstrumentAndNumberSeparator") ?? profile.InstrumentAndNumberSeparator;
    profile.UseRomanPartNumbers = Flag(settings, "FileSettings.UseRomanPartNumbers", profile.UseRomanPartNumbers);
    profile.OverdubAbbreviation = settings.GetValueOrDefault("FileSettings.OverdubAbbreviation") ?? profile.OverdubAbbreviation;
    profile.SubNumberStyle = Enum(settings, "FileSettings.SubNumberStyle", profile.SubNumberStyle);
    profile.SubNumberSeparator = settings.GetValueOrDefault("FileSettings.SubNumberSeparator") ?? profile.SubNumberSeparator;
    profile.SubNumberOverdubs = Flag(settings, "FileSettings.SubNumberOverdubs", profile.SubNumberOverdubs);
    profile.SubNumberInPartName = Flag(settings, "FileSettings.SubNumberInPartName", profile.SubNumberInPartName);
    profile.CombinedPartNameStyle = Enum(settings, "FileSettings.CombinedPartNameStyle", profile.CombinedPartNameStyle);
    profile.CombinedPartsSkipNumbers = Flag(settings, "FileSettings.CombinedPartsSkipNumbers", profile.CombinedPartsSkipNumbers);
    profile.NameSubNumberStyle = Enum(settings, "FileSettings.NameSubNumberStyle", profile.NameSubNumberStyle);
    profile.NameSubNumberSeparator = settings.GetValueOrDefault("FileSettings.NameSubNumberSeparator") ?? profile.NameSubNumberSeparator;

    context.FileNamingProfiles.Add(profile);
  }

  /// <summary>
  /// The label settings hold a file name component as JSON; a missing one gives null.
  /// </summary>
  private static FileNameComponentModel? Component(Dictionary<string, string> settings, string name) =>
      settings.TryGetValue(name, out string? data) && !string.IsNullOrEmpty(data)
          ? JsonSerializer.Deserialize<FileNameComponentModel>(data)
          : null;

  /// <summary>
  /// Enum settings are stored as their integer value.
  /// </summary>
  private static T Enum<T>(Dictionary<string, string> settings, string name, T fallback) where T : struct, System.Enum =>
      settings.TryGetValue(name, out string? data) && int.TryParse(data, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
          ? (T)System.Enum.ToObject(typeof(T), value)
          : fallback;

  private static bool Flag(Dictionary<string, string> settings, string name, bool fallback) =>
      settings.TryGetValue(name, out string? data) && bool.TryParse(data, out bool value) ? value : fallback;
}
