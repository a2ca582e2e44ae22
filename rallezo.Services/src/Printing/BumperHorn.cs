/*
 * Builds the extra Horn 1 override for a horns print default and recognises such overrides by
 * their part number.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;

namespace rallezo.Services.Printing;

// The bumper-horn rule: an extra copy for the Horn 1 part of the horns print default.
public static class BumperHorn
{
    /// <summary>
    /// Checks the part number only, not the section.
    /// </summary>
    public static bool IsHorn1(PartPrintOverride partOverride) => partOverride.PartNumber == 1;

    /// <summary>
    /// Only constructs the override, without adding it to horns or to the context. DisplayIndex
    /// takes the loaded override count so the new override sorts last. Copies are one above the
    /// default, e.g. 2 becomes 3.
    /// </summary>
    public static async Task<PartPrintOverride> NewAsync(ApplicationDbContext context, SectionPrintDefault horns, CancellationToken cancellationToken = default)
    {
        return new()
        {
            Id = Guid.NewGuid(),
            SectionPrintDefaultId = horns.Id,
            DisplayIndex = horns.PartOverrides.Count,
            PartNumber = 1,
            InstrumentId = await SectionOwnInstrument.FindAsync(context, horns.SectionId, cancellationToken),
            NumCopies = horns.DefaultNumCopies + 1,
        };
    }
}
