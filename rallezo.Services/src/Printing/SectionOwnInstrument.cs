/*
 * Finds the instrument assigned to a section whose name matches one of the section's own names,
 * ignoring case, and returns its id or null when none matches.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Printing;

public static class SectionOwnInstrument
{
	public static async Task<Guid?> FindAsync(ApplicationDbContext context, Guid sectionId, CancellationToken cancellationToken = default)
	{
		var sectionNames = await context.SectionNames
			.Where(n => n.SectionId == sectionId)
			.Select(n => n.Name.ToLower())
			.ToListAsync(cancellationToken);

		// Several matches are ordered by default English name, then by id, so the same one is
		// picked each time; an empty name list matches nothing and gives null.
		return await context.SectionInstruments
			.Where(m => m.SectionId == sectionId && m.Instrument.Names.Any(n => sectionNames.Contains(n.Name.ToLower())))
			.OrderBy(m => m.Instrument.Names.Where(n => n.Culture == "en" && n.IsDefault).Select(n => n.Name).FirstOrDefault())
			.ThenBy(m => m.InstrumentId)
			.Select(m => (Guid?)m.InstrumentId)
			.FirstOrDefaultAsync(cancellationToken);
	}
}
