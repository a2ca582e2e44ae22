/*
 * Rounds the lengths already stored in millimetres through LengthPrecision.Round, inside the data
 * migration's transaction: the position and size of every canvas object and the size of every
 * paper. The models and editors read and save these lengths rounded, and the settings import
 * compares imported lengths rounded the same way, so stored values written before (such as the
 * canvas lengths rescaled by the Rallezo30 schema migration) are brought to that form once.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities.Canvas;
using rallezo.Infrastructure.Conversion;

namespace rallezo.Services.Settings;

/// <summary>
/// Rounds the stored canvas object and paper lengths as the models round them.
/// </summary>
public sealed class StoredLengthsMigration : DataMigration
{
    public const string MigrationId = "round-stored-lengths-v1";

    public StoredLengthsMigration(IDbContextFactory<ApplicationDbContext> contextFactory)
        : base(contextFactory)
    {
    }

    public override string Id => MigrationId;

    protected override async Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // Tracked, so only rows whose rounded value differs are written when the base class saves.
        foreach (var canvasObject in await context.CanvasObjects.ToListAsync(cancellationToken))
        {
            canvasObject.RelativeXMm = LengthPrecision.Round(canvasObject.RelativeXMm);
            canvasObject.RelativeYMm = LengthPrecision.Round(canvasObject.RelativeYMm);
            if (canvasObject is RectangularCanvasObject rectangular)
            {
                rectangular.WidthMm = LengthPrecision.Round(rectangular.WidthMm);
                rectangular.HeightMm = LengthPrecision.Round(rectangular.HeightMm);
            }
        }

        foreach (var paper in await context.Papers.ToListAsync(cancellationToken))
        {
            paper.WidthMm = LengthPrecision.Round(paper.WidthMm);
            paper.HeightMm = LengthPrecision.Round(paper.HeightMm);
        }
    }
}
