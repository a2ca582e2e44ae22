/*
 * Reads the stored arranger and orchestrator label settings, turns each into its display text, and
 * rewrites every work details template so its labels are inlined inside conditionals. A missing
 * setting, or one whose JSON carries no display text, falls back to the default label. The
 * settings are removed once the templates have been converted.
 */
namespace rallezo.Services.FileNaming.Templates;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities.Canvas;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Settings;

/// <summary>
/// Moves the file naming arranger/orchestrator labels into each work details object.
/// </summary>
public sealed class WorkDetailsLabelsMigration : DataMigration
{
  public const string MigrationId = "work-details-label-groups-v1";
  /// <summary>
  /// Used when the setting row is absent or its DisplayText is null.
  /// </summary>
  public const string DefaultArrText = "Arr.";
  public const string DefaultOrchText = "Orch.";

  public WorkDetailsLabelsMigration(IDbContextFactory<ApplicationDbContext> contextFactory)
      : base(contextFactory)
  {
  }

  public override string Id => MigrationId;

  protected override async Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken)
  {
    // Both rows are loaded up front, so the same tracked entities can be removed at the end.
    List<Domain.Entities.Setting> labels = await context.Settings
        .Where((s) => s.Name == "FileSettings.ArrText" || s.Name == "FileSettings.OrchText")
        .ToListAsync(cancellationToken);

    string arrText = LabelText(labels.FirstOrDefault((s) => s.Name == "FileSettings.ArrText")?.Data) ?? DefaultArrText;
    string orchText = LabelText(labels.FirstOrDefault((s) => s.Name == "FileSettings.OrchText")?.Data) ?? DefaultOrchText;

    // Every template is converted with the same two texts; one with no arranger or orchestrator
    // variable comes back unchanged.
    foreach (WorkDetailsCanvasObject workDetails in await context.WorkDetailsCanvasObjects.ToListAsync(cancellationToken))
      workDetails.TextTemplate = WorkDetailsTemplate.ConvertLabels(workDetails.TextTemplate, arrText, orchText);

    context.Settings.RemoveRange(labels);
  }

  /// <summary>
  /// Null data and JSON null both give null. Malformed JSON makes the deserializer throw, which
  /// fails the migration.
  /// </summary>
  private static string? LabelText(string? data) =>
      data == null ? null : JsonSerializer.Deserialize<FileNameComponentModel>(data)?.DisplayText;
}
