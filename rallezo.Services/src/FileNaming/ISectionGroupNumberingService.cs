/*
 * Applies section-group numbering to the completely populated players under a given configuration.
 * The method returns nothing, so its effect is seen only through the objects passed in.
 */
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using System.Collections.Generic;

namespace rallezo.Services.FileNaming
{
#nullable disable
    /// <summary>
    /// Drives the section-group inter-instrument numbering for the completely populated players.
    /// </summary>
    public interface ISectionGroupNumberingService
    {
        void Apply(
            IReadOnlyList<PlayerModel> completePlayers,
            SectionGroupNumberingConfiguration configuration);
    }
}
