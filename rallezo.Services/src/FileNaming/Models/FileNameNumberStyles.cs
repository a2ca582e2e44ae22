using rallezo.Domain.Entities;

namespace rallezo.Services.FileNaming.Models;

/// <summary>
/// How the three numbers a file name can carry are written: the section's number, the player's
/// number in the orchestra and the player's number in the section.
/// </summary>
public sealed record FileNameNumberStyles(
    FileNameNumberStyle Section,
    FileNameNumberStyle PlayerWithinOrchestra,
    FileNameNumberStyle PlayerWithinSection);
